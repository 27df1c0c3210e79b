using Zenrelix.Engine.Content;

namespace Zenrelix.Engine.Ingestion;

/// <summary>
/// Esito di <see cref="ProxyPairing.Resolve"/>: le coppie nota-proxy→sorgente
/// riconosciute, più l'insieme degli slug dei PDF che hanno una nota-proxy
/// (e che quindi vengono soppressi).
/// </summary>
public sealed record ProxyResolution(
    IReadOnlyList<ProxyPair> Pairs,
    IReadOnlySet<string> SuppressedPdfSlugs);

/// <summary>
/// Ricompone le parentele fra note-proxy e i file che descrivono. Il legame è
/// nel frontmatter: la nota-proxy ha `pdf-source` (o `file-pdf`), quella
/// testuale di un'immagine ha `image-source`. Il match è per cartella + nome
/// file: niente pairing = niente proxy.
/// </summary>
public static class ProxyPairing
{
    /// <summary>Nota-proxy ↔ PDF.</summary>
    public const string PdfSourceKey = "pdf-source";

    /// <summary>Descrizione testuale ↔ immagine.</summary>
    public const string ImageSourceKey = "image-source";

    /// <summary>Sul PDF: il `.md` sidecar che lo possiede (formula Obsidian).</summary>
    public const string PdfFileKey = "file-pdf";

    /// <summary>
    /// Il basename del PDF che la nota spiega: `pdf-source` esplicito, con
    /// ripiego sul `file-pdf` che ogni sidecar scrive già. Solo basename, così
    /// il match resta per cartella e non si incrocia fra record (caso nota +
    /// PDF nella stessa KB).
    /// </summary>
    public static string? PdfSourceOf(KbDocument d)
    {
        if (d.Kind != DocKind.Markdown) return null;

        var explicitSrc = Frontmatter.GetString(d.Frontmatter, PdfSourceKey);
        // An explicit `pdf-source` wins even if it doesn't match any PDF; `file-pdf` is then never
        // consulted.
        if (!string.IsNullOrWhiteSpace(explicitSrc)) return NormFile(explicitSrc);

        d.Frontmatter.TryGetValue(PdfFileKey, out var raw);
        while (raw is System.Collections.IList list && list.Count == 1) raw = list[0];
        var text = raw?.ToString();
        if (string.IsNullOrWhiteSpace(text)) return null;

        // `file-pdf` è un wikilink Obsidian: `[[Cartella/X.pdf]]`
        var inner = text.Trim().Trim('"', '\'').Trim();
        if (inner.StartsWith("[[", StringComparison.Ordinal) && inner.EndsWith("]]", StringComparison.Ordinal))
            inner = inner[2..^2];
        // Cuts any alias after `|` or heading anchor after `#`, e.g. `[[Tavole/A1.pdf|Pianta]]`
        // becomes `Tavole/A1.pdf`.
        var hash = inner.IndexOfAny(['|', '#']);
        if (hash >= 0) inner = inner[..hash];
        inner = inner.Trim();
        // Only a `.pdf` target counts as a fallback source; the explicit `pdf-source` above skips
        // this extension check.
        if (!inner.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return null;
        return NormFile(inner);
    }

    public static ProxyResolution Resolve(IReadOnlyList<KbDocument> docs,
                                          Func<KbDocument, PdfClass>? classify = null)
    {
        classify ??= d => PdfClassifier.Classify(d.AbsolutePath);
        var pdfByKey = new Dictionary<(string Folder, string File), KbDocument>();
        var imgByKey = new Dictionary<(string Folder, string File), KbDocument>();
        foreach (var d in docs)
        {
            // Keys are case-sensitive tuples, so a reference only matches with the exact casing;
            // with duplicate keys the last document wins.
            if (d.Kind == DocKind.Pdf) pdfByKey[(FolderOf(d.RelativePath), FileNameOf(d.RelativePath))] = d;
            else if (d.Kind == DocKind.Image) imgByKey[(FolderOf(d.RelativePath), FileNameOf(d.RelativePath))] = d;
        }

        var pairs = new List<ProxyPair>();
        var suppressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in docs)
        {
            if (d.Kind != DocKind.Markdown) continue;
            var folder = FolderOf(d.RelativePath);

            // Nota ↔ PDF.
            var src = PdfSourceOf(d);
            // Folder must match exactly: a note in `A/B` never pairs with a PDF in `A`, even if
            // the reference carries a path, because NormFile keeps only the basename.
            if (src is not null && pdfByKey.TryGetValue((folder, src), out var pdf))
            {
                pairs.Add(new ProxyPair(d, pdf));
                // Suppression is by PDF slug and case-insensitive; several notes pointing to one
                // PDF each add a pair but suppress it once.
                suppressed.Add(pdf.Slug);
            }

            // Immagine ↔ descrizione testuale.
            var imgSrc = Frontmatter.GetString(d.Frontmatter, ImageSourceKey);
            // One note can yield both a PDF pair and an image pair.
            if (!string.IsNullOrWhiteSpace(imgSrc)
                && imgByKey.TryGetValue((folder, NormFile(imgSrc)), out var image))
                pairs.Add(new ProxyPair(d, image));
        }

        return new ProxyResolution(pairs, suppressed);
    }

    /// <summary>
    /// Immagine-slug → slug della nota che la descrive (`image-source`), con
    /// match per cartella + nome file.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ImageProxyBySlug(IReadOnlyList<KbDocument> docs)
    {
        var imgByKey = new Dictionary<(string Folder, string File), KbDocument>();
        foreach (var d in docs)
            if (d.Kind == DocKind.Image)
                imgByKey[(FolderOf(d.RelativePath), FileNameOf(d.RelativePath))] = d;

        var byImage = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (imgByKey.Count == 0) return byImage;

        foreach (var d in docs)
        {
            if (d.Kind != DocKind.Markdown) continue;
            var src = Frontmatter.GetString(d.Frontmatter, ImageSourceKey);
            if (string.IsNullOrWhiteSpace(src)) continue;
            if (imgByKey.TryGetValue((FolderOf(d.RelativePath), NormFile(src)), out var image))
                byImage.TryAdd(image.Slug, d.Slug);
        }
        return byImage;
    }

    /// <summary>
    /// Nota-proxy slug → slug del PDF che descrive, per cartella +
    /// `pdf-source`/`file-pdf`.
    /// </summary>
    public static IReadOnlyDictionary<string, string> PdfByProxySlug(IReadOnlyList<KbDocument> docs)
    {
        var pdfByKey = new Dictionary<(string Folder, string File), KbDocument>();
        foreach (var d in docs)
            if (d.Kind == DocKind.Pdf)
                pdfByKey[(FolderOf(d.RelativePath), FileNameOf(d.RelativePath))] = d;

        var byProxy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With no PDFs no note can match, so the notes scan is skipped.
        if (pdfByKey.Count == 0) return byProxy;

        foreach (var d in docs)
        {
            if (d.Kind != DocKind.Markdown) continue;
            var src = PdfSourceOf(d);
            if (src is null) continue;
            if (pdfByKey.TryGetValue((FolderOf(d.RelativePath), src), out var pdf))
                byProxy.TryAdd(d.Slug, pdf.Slug);
        }
        return byProxy;
    }

    /// <summary>Inverso di <see cref="PdfByProxySlug"/>: slug del PDF → slug della nota-proxy.</summary>
    public static IReadOnlyDictionary<string, string> ProxyByPdfSlug(IReadOnlyList<KbDocument> docs)
    {
        var byPdf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (proxySlug, pdfSlug) in PdfByProxySlug(docs))
            byPdf.TryAdd(pdfSlug, proxySlug);
        return byPdf;
    }

    /// <summary>Nota-proxy slug → path relativo dell'immagine che descrive.</summary>
    public static IReadOnlyDictionary<string, string> ImageByProxySlug(IReadOnlyList<KbDocument> docs)
    {
        var imgByKey = new Dictionary<(string Folder, string File), KbDocument>();
        foreach (var d in docs)
            if (d.Kind == DocKind.Image)
                imgByKey[(FolderOf(d.RelativePath), FileNameOf(d.RelativePath))] = d;

        var byProxy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (imgByKey.Count == 0) return byProxy;

        foreach (var d in docs)
        {
            if (d.Kind != DocKind.Markdown) continue;
            var src = Frontmatter.GetString(d.Frontmatter, ImageSourceKey);
            if (string.IsNullOrWhiteSpace(src)) continue;
            if (imgByKey.TryGetValue((FolderOf(d.RelativePath), NormFile(src)), out var image))
                byProxy.TryAdd(d.Slug, image.RelativePath);
        }
        return byProxy;
    }

    /// <summary>
    /// Controllo di coerenza del pairing immagine↔nota: la nota *dichiara*
    /// quale immagine descrive (`image-source:`). Segnala i riferimenti che non
    /// agganciano nessuna immagine (con una diagnosi) e le immagini che nessuna
    /// nota descrive.
    /// </summary>
    public static ImageConsistency CheckImages(IReadOnlyList<KbDocument> docs)
    {
        var images = docs.Where(d => d.Kind == DocKind.Image).ToList();
        if (images.Count == 0)
            return new ImageConsistency(Array.Empty<string>(), Array.Empty<string>());

        var byFolderName = new Dictionary<(string Folder, string File), KbDocument>();
        foreach (var i in images)
            byFolderName[(FolderOf(i.RelativePath), FileNameOf(i.RelativePath))] = i;

        var dangling = new List<string>();
        var described = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in docs)
        {
            if (d.Kind != DocKind.Markdown) continue;
            var src = Frontmatter.GetString(d.Frontmatter, ImageSourceKey);
            if (string.IsNullOrWhiteSpace(src)) continue;

            var folder = FolderOf(d.RelativePath);
            var wanted = NormFile(src);
            if (byFolderName.TryGetValue((folder, wanted), out var image))
            {
                described.Add(image.Slug);
                continue;
            }

            var diagnosis = "nessun file con quel nome nella KB.";
            // Diagnosis lookups only run for unmatched references, so their linear scans over the
            // keys cost nothing on the matched path.
            var sameFolder = byFolderName.Keys.Where(k => k.Folder == folder && string.Equals(k.File, wanted, StringComparison.OrdinalIgnoreCase)).Select(k => k.File).FirstOrDefault();
            // Only the first other folder holding that name is reported.
            var anyFolder = byFolderName.Keys.Where(k => string.Equals(k.File, wanted, StringComparison.OrdinalIgnoreCase)).Select(k => k.Folder).FirstOrDefault();
            if (sameFolder is not null)
                diagnosis = $"differisce solo per maiuscole/minuscole dal file presente: scrivi '{sameFolder}'.";
            else if (anyFolder is not null)
                diagnosis = $"quel file esiste ma in un'altra cartella ('{anyFolder}'): il pairing non attraversa le cartelle.";

            dangling.Add($"{d.RelativePath}: image-source: '{src}' non aggancia — {diagnosis}");
        }

        // Orphans are compared by slug, so an image counts as described as soon as any note
        // matches it.
        var orphans = images.Where(i => !described.Contains(i.Slug)).Select(i => i.Slug).ToList();
        return new ImageConsistency(dangling, orphans);
    }

    /// <summary>Esito di <see cref="CheckImages"/>: riferimenti `image-source` che non agganciano e slug delle immagini senza nota.</summary>
    public sealed record ImageConsistency(
        IReadOnlyList<string> Dangling,
        IReadOnlyList<string> Orphans);

    private static string FolderOf(string rel)
    {
        // Backslashes are normalised so Windows paths produce the same keys as forward-slash ones.
        var unix = rel.Replace('\\', '/');
        var i = unix.LastIndexOf('/');
        // A root-level file has an empty folder, so it only pairs with notes that are also at the
        // root.
        return i < 0 ? string.Empty : unix[..i];
    }

    private static string FileNameOf(string rel)
    {
        var unix = rel.Replace('\\', '/');
        var i = unix.LastIndexOf('/');
        return i < 0 ? unix : unix[(i + 1)..];
    }

    /// <summary>Normalizza un riferimento a file di frontmatter: trim + isolamento del basename (alcune note scrivono `pdf-source: file.pdf` o percorsi).</summary>
    private static string NormFile(string source)
    {
        // Path separators in the reference are dropped, e.g. ` sub/X.png ` becomes `X.png`.
        return FileNameOf(source.Trim());
    }

}
