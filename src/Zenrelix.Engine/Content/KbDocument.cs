using System.Collections.Generic;

namespace Zenrelix.Engine.Content;

/// <summary>
/// In-memory document read from the local or public knowledge base.
/// Markdown documents carry body text; PDFs carry extracted page text.
/// </summary>
public sealed class KbDocument
{
    /// <summary>Whether this is a Markdown note or a PDF manual.</summary>
    public DocKind Kind { get; init; }

    /// <summary>True for PDF manuals.</summary>
    public bool IsManual => Kind == DocKind.Pdf;

    /// <summary>
    /// Nothing shown sets or reads this flag.
    /// </summary>
    public bool HasProxy { get; init; }

    /// <summary>Whether the loaded source came from the local store rather than the public root.</summary>
    public bool IsLocal { get; init; }

    /// <summary>Filesystem path of the loaded source file.</summary>
    public required string AbsolutePath { get; init; }

    /// <summary>Path relative to the knowledge-base root, using OS separators.</summary>
    public required string RelativePath { get; init; }

    /// <summary>Stable URL-safe identifier (file-name based).</summary>
    public required string Slug { get; init; }

    /// <summary>Display title from frontmatter, first heading, or file name.</summary>
    public required string Title { get; init; }

    /// <summary>Area/subject from frontmatter, or <c>null</c> when absent.</summary>
    public string? Area { get; init; }

    /// <summary>Document type from frontmatter, or <c>null</c> when absent.</summary>
    public string? Tipo { get; init; }

    /// <summary>Document body with frontmatter removed, or extracted PDF text.</summary>
    public required string Body { get; init; }

    /// <summary>Optional tags from frontmatter, empty when none are declared.</summary>
    public IReadOnlyList<string> Tags { get; init; } = System.Array.Empty<string>();

    /// <summary>Raw frontmatter values; empty when the source has none.</summary>
    public IReadOnlyDictionary<string, object> Frontmatter { get; init; } =
        new Dictionary<string, object>();
}
