using Zenrelix.Engine.Content;
using Zenrelix.Engine.Ingestion;
using Zenrelix.Engine.Navigation;
using Zenrelix.Engine.Rendering;
using Zenrelix.Engine.Search;
using Zenrelix.Ui.Abstractions;

namespace Zenrelix.App.Services;

/// <summary>
/// Builds a knowledge-base package from a local folder of Markdown and PDFs,
/// triages the PDFs (<see cref="FolderKbBuilder"/>), and imports the package
/// into the running archive. Everything runs on the user's machine except the
/// optional AI step that proposes titles and categories.
/// </summary>
public sealed class IngestionService
{
    private readonly AppConfig _config;
    private readonly KbLoader _loader;
    private readonly KbManager _kbManager;
    private readonly ILlmFactory _llm;

    public IngestionService(AppConfig config, KbLoader loader, KbManager kbManager, ILlmFactory llm)
    {
        _config = config;
        _loader = loader;
        _kbManager = kbManager;
        _llm = llm;
    }

    /// <summary>True when an AI assistant is configured for the optional
    /// title fix-up step. Never required — everything else works without it.</summary>
    public bool LlmAvailable => _llm.IsConfigured;

    /// <summary>
    /// True when building a new KB won't have to download the embedding model:
    /// either the running app already has one loaded, or its files are on disk
    /// at the resolved model path. When false the Build action must be deferred
    /// — this service never triggers the download itself.
    /// </summary>
    public bool ModelReady => _loader.Kb?.Embedding != null || ModelOnDisk() != null;

    /// <summary>The on-disk model directory if one exists, or null. Lets the
    /// UI explain exactly where a present model was found vs what's missing.</summary>
    public string? ResolvedModelDir() => ModelOnDisk();

    private string? ModelOnDisk()
    {
        var dir = AppConfig.ResolveModelPath(_config.PendingArgs, _config);
        if (dir is null) return null;
        // Both files must be present. A directory holding only one of them counts as no model.
        bool ok = File.Exists(Path.Combine(dir, "model.onnx"))
               && File.Exists(Path.Combine(dir, "sentencepiece.bpe.model"));
        return ok ? dir : null;
    }

    /// <summary>
    /// Read-only pass: what's in the folder and what would need attention. No
    /// KB is built, nothing is imported.
    /// </summary>
    public IReadOnlyList<PdfTriage> Triage(string sourceDir) =>
        FolderKbBuilder.Triage(sourceDir, overrides: null);

    /// <summary>The read-only preview the wizard renders: the PDF triage plus
    /// every Markdown in the folder that is not a gen-proxy companion. Writes
    /// nothing.</summary>
    public IngestionPreview Preview(string sourceDir)
    {
        var triage = FolderKbBuilder.Triage(sourceDir, overrides: null);
        var notes = new List<string>();
        foreach (var doc in new FolderDocumentSource(sourceDir).Load())
        {
            // Markdown only, skipping <slug>.proxy.md companions paired by
            // their source= stamp.
            if (doc.Kind == DocKind.Markdown && ProxyPairing.PdfSourceOf(doc) is null)
                notes.Add(doc.RelativePath);
        }
        return new IngestionPreview(notes, triage);
    }

    /// <summary>
    /// Folds decision-table overrides (slug → class) into the triage list. An
    /// entry whose class changes keeps its proxy pairing as its Suppressed
    /// flag. <see cref="FolderKbBuilder.Build"/> applies the overrides itself
    /// for its exclusion counts — this is the UI's local equivalent, driving
    /// the wizard's manual-proxy task list.
    /// </summary>
    public static IReadOnlyList<PdfTriage> ApplyOverrides(
        IReadOnlyList<PdfTriage> triage,
        IReadOnlyDictionary<string, PdfClass>? overrides)
    {
        // With no overrides, the same list instance is returned, not a copy.
        if (overrides is null || overrides.Count == 0) return triage;
        var effective = new List<PdfTriage>(triage.Count);
        foreach (var t in triage)
        {
            // Only a changed class produces a new entry. An override naming the current class
            // leaves the entry untouched, including its Suppressed flag.
            if (overrides.TryGetValue(t.Slug, out var cls) && cls != t.Class)
                // A document that still pairs after the override stays
                // Suppressed, mirroring FolderKbBuilder's exclusion count.
                effective.Add(t with { Class = cls, Suppressed = t.HasProxy });
            else effective.Add(t);
        }
        return effective;
    }

    /// <summary>
    /// Drawings (tavola-progetto) and scans still without a proxy converge on
    /// the same outcome: proxy.md + portable prompt, ready to hand to an
    /// assistant. Everything else needs no skeleton.
    /// </summary>
    public static IReadOnlyList<ProxyTodo> BuildProxyTodos(IReadOnlyList<PdfTriage> effectiveTriage)
    {
        var todos = new List<ProxyTodo>();
        foreach (var t in effectiveTriage)
        {
            if (t.Class is not (PdfClass.DisegnoTavola or PdfClass.ImmagineNonCercabile) || t.HasProxy) continue;
            // Separators are normalised so DeriveArea, which splits on '/', also works for
            // backslash paths.
            var rel = t.RelativePath.Replace('\\', '/');
            var file = Path.GetFileName(rel);
            var area = DeriveArea(rel);
            var title = Humanize(Path.GetFileNameWithoutExtension(file));
            var kind = t.Class == PdfClass.DisegnoTavola ? "tavola" : "scansione";
            var skeleton = ProxyScaffold.BuildProxySkeleton(file, title, area, kind);
            var prompt = ProxyScaffold.BuildPortablePrompt(file, title, area);
            todos.Add(new ProxyTodo(rel, file, ProxyScaffold.TwinMdName(file), title, area, t.Class, skeleton, prompt));
        }
        return todos;
    }

    public async Task<IngestionResult> ImportAsync(IngestionRequest req, IProgress<string>? progress = null)
    {
        var source = req.SourceDir;
        if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
            return Fail(IngestionOutcome.Error, "La cartella scelta non è valida.");

        var liveEmbedding = _loader.Kb?.Embedding;
        // The disk is probed only when no model is loaded. When a live model exists, onDiskModel
        // stays null and the live model is used.
        var onDiskModel = liveEmbedding is null ? ModelOnDisk() : null;
        if (liveEmbedding is null && onDiskModel is null)
            return Fail(IngestionOutcome.PreconditionModelMissing,
                "La ricerca per argomento non è ancora pronta: riprova quando il componente è stato scaricato.");

        // Triage BEFORE heavy work: what will refuse to import / be degraded /
        // be excluded, reported up-front instead of surfacing mid-embedding.
        IReadOnlyList<PdfTriage> triage;
        // Triage failures are reported before any model is loaded, so nothing needs disposing
        // here.
        try { triage = FolderKbBuilder.Triage(source, overrides: null); }
        catch (Exception ex) { return Fail(IngestionOutcome.Error, "Controllo dei documenti non riuscito: " + ex.Message); }

        // Decision-table overrides applied locally to the triage list the UI
        // gets back. FolderKbBuilder.Build below applies the same overrides
        // itself for the package it writes.
        var effectiveTriage = ApplyOverrides(triage, req.Overrides);
        var todos = BuildProxyTodos(effectiveTriage);

        // Borrow the running app's model when loaded; otherwise load an owned
        // copy that is disposed once the build is done.
        var owned = liveEmbedding is null ? EmbeddingModel.TryLoad(onDiskModel) : null;
        if (liveEmbedding is null && owned is null)
            return Fail(IngestionOutcome.PreconditionModelMissing,
                "La ricerca per argomento non è ancora pronta: riprova quando il componente è stato scaricato.");
        var model = liveEmbedding ?? owned;

        var kbName = new DirectoryInfo(Path.GetFullPath(source)).Name;
        // This falls back to a fixed name when the folder name is blank. Slugify applies the same
        // fallback to an empty slug.
        if (string.IsNullOrWhiteSpace(kbName)) kbName = "knowledge-base";
        var kbId = Slugify(kbName);
        // This is a UTC timestamp with a literal 'Z' and second precision, passed to the package
        // as its creation time.
        var nowUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        // The temp package name gets a GUID in "N" format (32 hex digits, no hyphens), so
        // concurrent imports never share an output file. The file is deleted on every exit path,
        // after import or after a failed build.
        var outFile = Path.Combine(Path.GetTempPath(), "zenrelix-ingest-" + Guid.NewGuid().ToString("N") + ".khkbpkg");

        // Optional AI fix-up: stage a temp copy of the folder with AI-improved titles/descriptions/
        // labels merged into the markdown frontmatter, then build from THAT copy (never the
        // original). Any failure falls back to plain Build.
        string buildSource = source;
        // Null means there is nothing to clean up, and TryDeleteDir ignores null.
        string? enrichStaging = null;
        bool enriched = false;

        FolderKbBuildResult result;
        try
        {
            // Enrichment needs both the request flag and a configured assistant. If either is
            // missing, the step is skipped silently.
            if (req.EnrichWithLlm && _llm.IsConfigured)
            {
                progress?.Report("L'assistente AI sta proponendo titolo e categoria…");
                try
                {
                    // buildSource switches to the staging copy only after EnrichAsync succeeds. On
                    // failure it keeps pointing at the original folder and enriched stays false.
                    enrichStaging = await LlmFrontmatterEnricher.EnrichAsync(source, _llm);
                    buildSource = enrichStaging;
                    enriched = true;
                }
                catch
                {
                    // enrichment is best-effort; build from the original on any failure
                    enrichStaging = null;
                }
            }

            progress?.Report("Preparo l'archivio e la ricerca…");
            var docs = new FolderDocumentSource(buildSource).Load();
            // When enrichment succeeded, this counts documents in the staging copy, not in the
            // original folder.
            if (docs.Count == 0)
            {
                // Returning from inside the try still runs the finally below.
                owned?.Dispose();
                return Fail(IngestionOutcome.NoDocuments, "La cartella non contiene documenti da aggiungere.");
            }
            var renderer = new MarkdownRenderer(new NoteResolver(docs), null);
            Func<KbDocument, CachedDoc> embedder = doc => DocIndexer.Build(doc, renderer, model);

            // Task.Run keeps the embedding of every document off the caller's thread, which is the
            // UI in the wizard.
            result = await Task.Run(() => FolderKbBuilder.Build(
                buildSource, outFile, kbId, kbName, version: 1, createdUtc: nowUtc,
                embedder: embedder, overrides: req.Overrides));
        }
        catch (Exception ex)
        {
            owned?.Dispose();
            TryDeleteFile(outFile);
            TryDeleteDir(enrichStaging);
            return Fail(IngestionOutcome.Error, "Creazione dell'archivio non riuscita: " + ex.Message);
        }
        finally
        {
            // The finally block runs on every exit from the try, including the early NoDocuments
            // return. So the staging copy is already gone before ImportPackageAsync runs, and the
            // import relies only on outFile.
            owned?.Dispose();
            TryDeleteDir(enrichStaging);
        }

        try
        {
            progress?.Report("Aggiungo i documenti all'archivio…");
            await _kbManager.ImportPackageAsync(outFile);
            var pendingSuffix = todos.Count > 0 ? $" {todos.Count} tra disegni e scansioni sono da descrivere per renderli cercabili." : "";
            return new IngestionResult(IngestionOutcome.Ok,
                "Documenti aggiunti all'archivio." + pendingSuffix, effectiveTriage, todos, result.EmbeddingCount, enriched);
        }
        catch (Exception ex)
        {
            return Fail(IngestionOutcome.Error, "Aggiunta all'archivio non riuscita: " + ex.Message);
        }
        finally
        {
            // The temp package is removed whether the import succeeded or threw.
            TryDeleteFile(outFile);
        }
    }

    private static IngestionResult Fail(IngestionOutcome outcome, string message) =>
        new(outcome, message, Array.Empty<PdfTriage>(), Array.Empty<ProxyTodo>(), 0, Enriched: false);

    /// <summary>The immediate parent folder name, or null when the relative
    /// path has no area (e.g. a file at the folder root).</summary>
    private static string? DeriveArea(string relPath)
    {
        var segs = relPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // For example, "area/sub/x.pdf" gives "sub", while "x.pdf" has a single segment and gives
        // null. Empty segments from doubled slashes are dropped first.
        return segs.Length >= 2 ? segs[^2] : null;
    }

    /// <summary>Turns a file name into a readable title: hyphens and
    /// underscores become spaces and the first character is uppercased.
    /// Returns the input unchanged when nothing is left.</summary>
    private static string Humanize(string fileBase)
    {
        var s = fileBase.Replace('-', ' ').Replace('_', ' ').Trim();
        // For example, "piano_terra-01" becomes "Piano terra 01". A name such as "--" trims to
        // empty and is returned as "--".
        return s.Length == 0 ? fileBase : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>Filesystem-safe slug for use as a KB id. Lowercases first,
    /// keeps letters and digits, maps spaces, '-', '/' and '_' to '-', drops
    /// every other character, collapses runs of '-' and trims the ends.</summary>
    private static string Slugify(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in s.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (ch is ' ' or '-' or '/' or '_') sb.Append('-');
        }
        // For example, "Area  Nord_B!" becomes "area--nord-b" after the loop, then "area-nord-b"
        // once the run of '-' is collapsed. The '!' is dropped.
        var slug = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), "-{2,}", "-").Trim('-');
        return slug.Length == 0 ? "knowledge-base" : slug;
    }

    private static void TryDeleteFile(string? path)
    {
        if (path is null) return;
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best-effort */ }
    }

    private static void TryDeleteDir(string? path)
    {
        if (path is null) return;
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { /* best-effort */ }
    }
}
