using Zenrelix.Engine.Content;
using Zenrelix.Engine.Ingestion;

namespace Zenrelix.App.Services;

/// <summary>
/// A twin-less PDF for the host to see, and let the model finish with the
/// <c>ingest_pdf</c> tool.
/// </summary>
public sealed record ProxyTodo(
    string PdfRelativePath,
    string PdfFileName,
    string TwinMdName,
    string Title,
    string Area,
    PdfClass Class,
    string Scaffold,
    string PortablePrompt);

/// <summary>The setup screen's request: read this folder.</summary>
/// <param name="SourceDir">Folder to walk for PDFs.</param>
/// <param name="EnrichWithLlm">Turn on in-app enrichment.</param>
/// <param name="Overrides">Class per PDF, keyed by file stem.</param>
public sealed record IngestionRequest(
    string SourceDir,
    bool EnrichWithLlm = false,
    IReadOnlyDictionary<string, PdfClass>? Overrides = null);

/// <summary>The notes and PDFs a run would pick up.</summary>
public sealed record IngestionPreview(
    IReadOnlyList<string> NoteRelativePaths,
    IReadOnlyList<PdfTriage> Pdfs);

/// <summary>Where a run ended up.</summary>
/// <param name="Outcome">Ok when the write happened.</param>
/// <param name="Message">
/// The summary line, or the reason the run was refused.
/// </param>
/// <param name="Pdfs">
/// One row per file classified. Empty when the engine refused.
/// </param>
/// <param name="ProxyTodos">
/// Twin-less PDFs and the prompt for each.
/// </param>
/// <param name="EmbeddingCount">Vectors stored.</param>
/// <param name="Enriched">True when enrichment ran.</param>
public sealed record IngestionResult(
    IngestionOutcome Outcome,
    string Message,
    IReadOnlyList<PdfTriage> Pdfs,
    IReadOnlyList<ProxyTodo> ProxyTodos,
    int EmbeddingCount,
    bool Enriched)
{
    /// <summary>
    /// Computed from Outcome alone rather than stored, so the two can never disagree. Every outcome
    /// other than Ok reads as failure, whatever Message, Pdfs or EmbeddingCount hold, and a run
    /// that stored zero vectors still counts as a success when Outcome is Ok.
    /// </summary>
    public bool Success => Outcome == IngestionOutcome.Ok;
}
