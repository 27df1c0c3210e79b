/*
 * Copies a source folder into a fresh temporary staging directory, adds frontmatter to its
 * Markdown notes, loads the staged documents, classifies every PDF and resolves proxy pairs, then
 * optionally embeds documents and packages the staging folder into the output file. Build and
 * Triage share Analyze, so a build reports the same per-PDF triage as a dry run. Analyze's
 * suppressed slugs feed the embedding loop, which skips those PDFs. Deleting the staging directory
 * is attempted in a finally block, and any failure there is ignored.
 */
using Zenrelix.Engine.Content;
using Zenrelix.Engine.Search;
using Zenrelix.Packaging;

namespace Zenrelix.Engine.Ingestion;

/// <summary>
/// Suppressed marks a PDF whose slug ProxyPairing listed as superseded; HasProxy marks a PDF that
/// is the attachment of some proxy pair.
/// </summary>
public sealed record PdfTriage(string RelativePath, string Slug, PdfClass Class, bool HasProxy, bool Suppressed, bool HasText = true);

/// <summary>
/// EmbeddingCount counts distinct file hashes, not documents, so two byte-identical files add one.
/// </summary>
public sealed record FolderKbBuildResult(KbManifest Manifest, IReadOnlyList<PdfTriage> Pdfs, int EmbeddingCount);

/// <summary>The Builder: package a source folder into a .kbp, write frontmatter, and embed every knowledge object into the EmbeddingsSidecar.</summary>
public static class FolderKbBuilder
{
    /// <summary>Package `sourceDir` into a .kbp at `outFile`, write frontmatter, resolve proxies, and embed every knowledge object.</summary>
    /// <param name="embedder">A document embedder; when provided, every non-image document except a superseded PDF is embedded
    /// and deduped by file hash into the EmbeddingsSidecar. `null` packages without embedding.</param>
    public static FolderKbBuildResult Build(string sourceDir, string outFile, string kbId, string kbName, int version, string createdUtc, Func<KbDocument, CachedDoc>? embedder = null, IReadOnlyDictionary<string, PdfClass>? overrides = null)
    {
        var src = Path.GetFullPath(sourceDir);
        // The GUID in "N" form gives each call its own folder, so concurrent builds do not share
        // staging files.
        var staging = Path.Combine(Path.GetTempPath(), "zenrelix-build-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);

        try
        {
            StageCopy(src, staging);
            // Frontmatter is written into the copies before Load, so the loaded documents include
            // it and the source folder is left untouched.
            ApplyFrontmatter(staging);

            var docs = new FolderDocumentSource(staging, null).Load();
            var (triage, suppressed) = Analyze(docs, overrides);

            IReadOnlyDictionary<string, byte[]>? signatures = null;
            int embeddingCount = 0;
            if (embedder is not null)
            {
                var modelRef = DocIndexer.CacheModel;
                var blobs = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                foreach (var doc in docs.Where(d => d.Kind != DocKind.Image))
                {
                    if (doc.Kind == DocKind.Pdf && suppressed.Contains(doc.Slug)) continue;   // superseded fallback
                    var hash = EmbeddingsSidecar.FileSha256(doc.AbsolutePath);
                    // The embedder runs once per distinct content hash, and the first document
                    // with that hash supplies the blob; for example, three documents where two are
                    // identical give two blobs and an EmbeddingCount of 2.
                    if (!blobs.ContainsKey(hash)) blobs[hash] = EmbeddingsSidecar.Encode(modelRef, embedder(doc));
                }
                signatures = blobs;
                embeddingCount = blobs.Count;
            }

            // Signatures stay null when no embedder was given, so the package is created without
            // embeddings.
            var manifest = KbPackage.CreateFull(staging, outFile, kbId, kbName, version, createdUtc, signatures);
            return new FolderKbBuildResult(manifest, triage, embeddingCount);
        }
        finally
        {
            // The empty catch keeps a cleanup failure from replacing the returned result or an
            // exception already in flight.
            try { Directory.Delete(staging, true); }
            catch { /* best-effort */ }
        }
    }

    /// <summary>Classify every discovered PDF — by caller override, else by name and text content — and report its proxy state.</summary>
    public static IReadOnlyList<PdfTriage> Triage(string sourceDir, IReadOnlyDictionary<string, PdfClass>? overrides = null)
    {
        var docs = new FolderDocumentSource(sourceDir, null).Load();
        var (triage, _) = Analyze(docs, overrides);
        return triage;
    }

    /// <summary>One pass over the discovered docs: classify every PDF and resolve proxies → (per-PDF triage, superseded-fallback slugs).</summary>
    private static (List<PdfTriage> Triage, HashSet<string> Suppressed) Analyze(IReadOnlyList<KbDocument> docs, IReadOnlyDictionary<string, PdfClass>? overrides = null)
    {
        var pdfs = docs.Where(d => d.Kind == DocKind.Pdf).ToList();
        var cls = new Dictionary<string, PdfClass>(StringComparer.OrdinalIgnoreCase);
        var hasTextBySlug = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var pdf in pdfs)
        {
            var byName = PdfClassifier.IsTavolaByName(Path.GetFileNameWithoutExtension(pdf.AbsolutePath));
            // A PDF counts as having text if extraction yields any character at all.
            var hasText = PdfText.Extract(pdf.AbsolutePath).Length > 0;
            hasTextBySlug[pdf.Slug] = hasText;
            // A caller override is passed to Classify as a claim alongside the name and text
            // checks, and Classify makes the final decision.
            PdfClass? claim = overrides is not null && overrides.TryGetValue(pdf.Slug, out var o) ? o : null;
            cls[pdf.Slug] = PdfClassifier.Classify(byName, hasText, claim);
        }

        // Documents that are not in cls, meaning every non-PDF, are given to ProxyPairing as
        // PdfClass.Ok.
        var resolution = ProxyPairing.Resolve(docs, d => cls.TryGetValue(d.Slug, out var c) ? c : PdfClass.Ok);
        var suppressed = new HashSet<string>(resolution.SuppressedPdfSlugs, StringComparer.OrdinalIgnoreCase);
        // Only PDF attachments are collected here, since triage reports only PDFs.
        var proxied = new HashSet<string>(resolution.Pairs.Where(pp => pp.Attachment.Kind == DocKind.Pdf).Select(pp => pp.Attachment.Slug), StringComparer.OrdinalIgnoreCase);

        var triage = pdfs.Select(p => new PdfTriage(p.RelativePath, p.Slug, cls[p.Slug], proxied.Contains(p.Slug), suppressed.Contains(p.Slug), hasTextBySlug[p.Slug])).ToList();
        return (triage, suppressed);
    }

    private static void StageCopy(string root, string staging)
    {
        // A missing source root copies nothing, and the build then packages an empty staging
        // folder.
        if (!Directory.Exists(root)) return;
        foreach (var file in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(root, file);
            var dest = Path.Combine(staging, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
            // The copy's read-only bit is cleared so ApplyFrontmatter can rewrite it and the
            // recursive delete can remove it.
            ClearReadOnly(dest);
        }
    }

    /// <summary>Ensure every Markdown note under the staging root carries frontmatter.</summary>
    private static void ApplyFrontmatter(string staging)
    {
        foreach (var (rel, abs) in KbPackage.EnumerateFiles(staging))
        {
            if (!rel.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) continue;
            var text = File.ReadAllText(abs);
            var updated = MdFrontmatter.Ensure(rel, text);
            // The file is written only when Ensure changed the text under an ordinal comparison,
            // so notes that already have frontmatter are not rewritten.
            if (!string.Equals(updated, text, StringComparison.Ordinal)) File.WriteAllText(abs, updated);
        }
    }

    private static void ClearReadOnly(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            // Only the ReadOnly flag is removed, and the file's other attributes are kept.
            if (attrs.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
        }
        catch { /* best-effort */ }
    }
}
