using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zenrelix.Engine.Content;

/// <summary>
/// Sorgente su cartella (fissa o mutabile): carica ricorsivamente i documenti da un albero di cartelle
/// (markdown, pdf, immagini), saltando cartelle tecniche.
/// </summary>
public sealed partial class FolderDocumentSource : IDocumentSource
{
    private readonly string _root;
    private readonly string[] _ignoredSegments;
    private static readonly string[] DefaultIgnoredSegments =
        [".obsidian", ".claude", ".git", "templates", "ingestion"];

    public FolderDocumentSource(string root, IEnumerable<string>? ignoredSegments = null)
        => (_root, _ignoredSegments) = (Path.GetFullPath(root), (ignoredSegments ?? DefaultIgnoredSegments).ToArray());

    public IReadOnlyList<KbDocument> Load()
    {
        if (!Directory.Exists(_root)) return Array.Empty<KbDocument>();
        var docs = new List<KbDocument>();
        var pendingImages = new List<(string file, string rel)>();   // immagini in attesa della tavola-proxy
        var pendingPdfs = new List<(string file, string rel)>();     // pdf in attesa: salta se ha una pagina wiki
        // Markdown is loaded in this first pass because the PDF and image pairing below looks up
        // proxies among the markdown documents already in docs.
        foreach (var file in Directory.EnumerateFiles(_root, "*.*", SearchOption.AllDirectories))
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var isImage = ImageFile.IsImage(file);
            if (ext is ".md" or ".pdf" || isImage)
            {
                var rel = Path.GetRelativePath(_root, file).Replace('\\', '/');
                // One ignored segment anywhere in the relative path excludes the file, compared
                // case-insensitively.
                if (IsIgnored(rel)) continue;
                if (isImage) pendingImages.Add((file, rel));
                else if (ext == ".pdf") pendingPdfs.Add((file, rel));
                else docs.Add(LoadMarkdown(file, rel));
            }
        }

        // Manuali (pdf): se esiste la pagina wiki che ne racconta il contenuto (frontmatter pdf), il manuale
        // viene marcato come accompagnato da proxy — la pagina wiki è il documento da mostrare.
        if (pendingPdfs.Count > 0)
        {
            // A PDF is paired by its own folder plus file name, so the proxy page must sit in the
            // same folder as the PDF.
            var manualProxies = IndexProxies(docs, Zenrelix.Engine.Ingestion.ProxyPairing.PdfSourceOf);
            foreach (var (file, rel) in pendingPdfs)
            {
                var hasProxy = manualProxies.ContainsKey((FolderOf(rel), FileNameOf(rel)));
                docs.Add(LoadPdf(file, rel, hasProxy));
            }
        }

        // Tavole (immagini): associa alla pagina wiki-tavola (frontmatter image-source) per ereditare area e
        // titolo. Se non c'è il proxy, resta un'immagine "grezza" con area dalla cartella.
        if (pendingImages.Count > 0)
        {
            // Same pairing key as for PDFs: an image pairs with a page in its own folder whose
            // image-source names its file name.
            var proxies = IndexProxies(docs, d => Frontmatter.GetString(d.Frontmatter, Zenrelix.Engine.Ingestion.ProxyPairing.ImageSourceKey));
            foreach (var (file, rel) in pendingImages)
            {
                // Without a proxy, the lookup leaves proxy null, and LoadImage falls back to the
                // folder area and a title built from the file name.
                proxies.TryGetValue((FolderOf(rel), FileNameOf(rel)), out var proxy);
                docs.Add(LoadImage(file, rel, proxy));
            }
        }
        return docs;
    }

    /// <summary>Indicizza i documenti della cartella per cartella (relativa) + nome del file (riferimenti relativi).</summary>
    private static Dictionary<(string folder, string name), KbDocument> IndexProxies(
        IReadOnlyList<KbDocument> docs, Func<KbDocument, string?> sourceOf)
    {
        var map = new Dictionary<(string, string), KbDocument>();
        foreach (var d in docs.Where(x => x.Kind == DocKind.Markdown))
        {
            var src = sourceOf(d);
            if (!string.IsNullOrWhiteSpace(src))
                map[(FolderOf(d.RelativePath), FileNameOf(src.Trim()))] = d;
        }
        return map;
    }

    /// <summary>
    /// Top-level files have an empty folder, e.g. "a/b/c.pdf" → "a/b" and "c.pdf" → "".
    /// </summary>
    private static string FolderOf(string rel) { var i = rel.LastIndexOf('/'); return i >= 0 ? rel[..i] : string.Empty; }
    private static string FileNameOf(string relOrName)
    {
        var n = relOrName.Replace('\\', '/');
        var i = n.LastIndexOf('/');
        return i >= 0 ? n[(i + 1)..] : n;
    }

    /// <summary>Slug = path relativo senza l'estensione (unico anche con cartelle di sottocategoria).</summary>
    private static string PathSlug(string rel)
    {
        var slash = rel.LastIndexOf('/');
        var dot = rel.LastIndexOf('.');
        // The dot must come after the last slash, so a dot in a folder name is not taken as an
        // extension: "a.b/c" stays "a.b/c", while "x/y.md" → "x/y".
        return dot > slash ? rel[..dot] : rel;
    }

    private static KbDocument LoadMarkdown(string file, string rel)
    {
        var (front, body) = Frontmatter.Parse(File.ReadAllText(file));
        var fileSlug = Path.GetFileNameWithoutExtension(file);
        return new KbDocument
        {
            Kind = DocKind.Markdown,
            AbsolutePath = file, RelativePath = rel, Slug = PathSlug(rel),
            Title = ResolveTitle(front, body, fileSlug),
            Area = Frontmatter.GetString(front, "area"),
            Tipo = Frontmatter.GetString(front, "tipo"),
            Tags = Frontmatter.GetStringList(front, "tag"),
            Frontmatter = front, Body = body,
            // Sola lettura → fonte esterna. Il resto è personalizzabile.
            IsLocal = !IsReadOnly(file),
        };
    }

    private static bool IsReadOnly(string path)
    {
        // If the attributes can't be read, the file counts as writable, so the document is marked
        // local.
        try { return File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly); }
        catch { return false; }
    }

    private static KbDocument LoadPdf(string file, string rel, bool hasProxy = false)
    {
        var fileSlug = Path.GetFileNameWithoutExtension(file);
        var parts = rel.Split('/');
        // The area is the parent folder name: "impianti/x.pdf" → "impianti"; a PDF at the root has
        // no area.
        var area = parts.Length >= 2 ? parts[^2] : null;
        if (string.Equals(area, "manuali", StringComparison.OrdinalIgnoreCase)) area = null; // top-level → trasversale
        return new KbDocument
        {
            Kind = DocKind.Pdf,
            AbsolutePath = file, RelativePath = rel, Slug = rel,
            Title = HumanTitle(fileSlug, area), Area = area, Tipo = PdfTipo(fileSlug),
            HasProxy = hasProxy,   // true → manuale accompagnato da una pagina wiki: esclusa dalle liste regole
            Tags = Array.Empty<string>(), Frontmatter = new Dictionary<string, object?>(), Body = "",
        };
    }

    /// <summary>Immagine: niente testo indicizzabile; area dalla cartella o dalla pagina associata.</summary>
    private static KbDocument LoadImage(string file, string rel, KbDocument? proxy)
    {
        var fileSlug = Path.GetFileNameWithoutExtension(file);
        var parts = rel.Split('/');
        var area = parts.Length >= 2 ? parts[^2] : null;
        // A non-blank area on the paired page overrides the folder area.
        if (proxy is not null && !string.IsNullOrWhiteSpace(proxy.Area)) area = proxy.Area; // l'immagine ha la categoria della sua tabella
        return new KbDocument
        {
            Kind = DocKind.Image,
            AbsolutePath = file, RelativePath = rel, Slug = rel,
            Title = proxy?.Title ?? HumanTitle(fileSlug, area), Area = area, Tipo = null,
            Tags = Array.Empty<string>(), Frontmatter = new Dictionary<string, object?>(), Body = "",
            IsLocal = false,             // le immagini non sono "appunti locali"
            HasProxy = proxy is not null, // associata alla sua pagina wiki-tavola
        };
    }

    /// <summary>slug+area → titolo leggibile ("p600_utente_ENG" → "P600 utente ENG").</summary>
    private static string HumanTitle(string slug, string? area)
    {
        var s = slug;
        // The area prefix is dropped only when followed by a hyphen: area "caldaie", slug
        // "caldaie-p600-IT" → "p600-IT", and the next step gives "p600", shown as "P600".
        if (area is not null && s.StartsWith(area + "-", StringComparison.OrdinalIgnoreCase)) s = s[(area.Length + 1)..];
        s = Regex.Replace(s, "-(EN|IT)$", "", RegexOptions.IgnoreCase);
        s = s.Replace('-', ' ').Replace('_', ' ').Trim();
        // If stripping leaves nothing, the raw slug is returned so the title is never empty.
        return s.Length == 0 ? slug : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>Tipo del pdf dal nome file: tavola / manuale · installatore / scheda tecnica / manuale · utente / manuale.</summary>
    private static string PdfTipo(string slug)
    {
        var s = slug.ToLowerInvariant();
        // The drawing check comes first, so a name that also contains "utente" or "scheda" is
        // still classed as "tavola".
        if (PdfClassifier.IsTavolaByName(slug)) return "tavola";
        if (s.Contains("installa")) return "manuale · installatore";
        if (s.Contains("scheda")) return "scheda tecnica";
        if (s.Contains("utente")) return "manuale · utente";
        return "manuale";
    }

    private bool IsIgnored(string relativePath)
    {
        var parts = relativePath.Split('/');
        foreach (var p in parts)
            if (_ignoredSegments.Contains(p, StringComparer.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static string ResolveTitle(IReadOnlyDictionary<string, object?> front, string body, string slug)
    {
        var fm = Frontmatter.GetString(front, "title");
        if (!string.IsNullOrWhiteSpace(fm)) return fm.Trim();
        // Only the first line starting with "# " is taken; "##" headings don't match because "#"
        // must be followed by whitespace.
        var h1 = FirstH1().Match(body);
        if (h1.Success) return h1.Groups[1].Value.Trim();
        var s = slug.Replace('-', ' ').Replace('_', ' ').Trim();
        return s.Length == 0 ? slug : char.ToUpperInvariant(s[0]) + s[1..];
    }

    [GeneratedRegex(@"^#\s+(.+)$", RegexOptions.Multiline)]
    private static partial Regex FirstH1();
}
