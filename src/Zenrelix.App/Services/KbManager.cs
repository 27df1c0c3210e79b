using System.IO;
using System.Text;
using Zenrelix.Engine.Content;
using Zenrelix.Packaging;

namespace Zenrelix.App.Services;

/// <summary>Gestione della KB dalla UI: installa/disinstalla package, aggiunge file, integrità, reindex.</summary>
public sealed class KbManager
{
    private readonly KbLoader _loader;
    public KbManager(KbLoader loader) => _loader = loader;

    public string DataDir => _loader.DataDir;

    public IReadOnlyList<InstalledPackage> InstalledPackages => KbStore.ReadState(DataDir).Packages;

    /// <summary>Installa/aggiorna un package .khkbpkg e reindicizza.</summary>
    public async Task<string> ImportPackageAsync(string pkgPath)
    {
        KbInstallResult r = await Task.Run(() => KbStore.Install(pkgPath, DataDir));
        string msg = r.Replaced
            ? $"Aggiornato «{r.Package.KbName}» a v{r.Package.Version} ({r.Package.Files.Count} file)."
            : $"Installato «{r.Package.KbName}» v{r.Package.Version} ({r.Package.Files.Count} file).";
        // Local files overwritten by the package are only counted in the message; the install has
        // already replaced them.
        if (r.OverwrittenLocal.Count > 0) msg += $" ⚠ {r.OverwrittenLocal.Count} file locali sovrascritti dal package.";
        await _loader.ReloadAsync();
        return msg;
    }

    /// <summary>Aggiunge file SCIOLTI (mode loose, sola lettura). File omonimi a quelli del package vengono SALTATI
    /// (non si sovrascrivono i contenuti versionati). Restituisce quanti aggiunti/saltati.</summary>
    public async Task<string> AddFilesAsync(IReadOnlyList<string> paths)
    {
        Directory.CreateDirectory(DataDir);
        // Names are compared by file name only, case-insensitively, so a loose file clashes with a
        // packaged file in any subfolder that has the same name.
        var packaged = new HashSet<string>(
            InstalledPackages.SelectMany(p => p.Files).Select(f => Path.GetFileName(f.Path)),
            StringComparer.OrdinalIgnoreCase);
        int added = 0, skipped = 0;
        foreach (var src in paths)
        {
            var name = Path.GetFileName(src);
            if (packaged.Contains(name)) { skipped++; continue; }          // nessun conflitto col package
            // Loose files always land flat in DataDir, and a loose file of the same name is
            // overwritten.
            File.Copy(src, Path.Combine(DataDir, name), overwrite: true);
            added++;
        }
        await _loader.ReloadAsync();
        var msg = $"Aggiunti {added} file e reindicizzati.";
        if (skipped > 0) msg += $" Saltati {skipped} (file del package, sola lettura).";
        return msg;
    }

    public async Task<string> UninstallAsync(string kbId)
    {
        KbUninstallResult r = KbStore.Uninstall(DataDir, kbId);
        await _loader.ReloadAsync();
        var msg = $"Package disinstallato ({r.Removed.Count} file rimossi).";
        if (r.PreservedLocal.Count > 0) msg += $" {r.PreservedLocal.Count} file locali preservati.";
        return msg;
    }

    public KbIntegrity Integrity() => KbStore.Integrity(DataDir);

    public Task ReindexAsync() => _loader.ReloadAsync();

    /// <summary>Rigenera manuali/INDICE.md (sostituisce quello del package: è il sommario personale che si gestisce da
    /// Impostazioni) e reindicizza. Usa la struttura attuale della KB, incluse note/manuali locali.</summary>
    public async Task<string> RegenerateManualsIndexAsync()
    {
        var kb = _loader.Kb ?? throw new InvalidOperationException("Knowledge base non caricata.");
        string md = ManualsIndex.Build(kb.Documents, DateTime.Now);
        string path = Path.Combine(DataDir, "manuali/INDICE.md".Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The read-only flag is cleared first because WriteAllTextAsync would fail on a read-only
        // file.
        if (File.Exists(path))
        {
            var attr = File.GetAttributes(path);
            if (attr.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
        }
        await File.WriteAllTextAsync(path, md);
        await _loader.ReloadAsync();
        return $"Indice manuali rigenerato ({kb.Documents.Count(d => d.IsManual)} manuali).";
    }

    /// <summary>Salva una nota/manuale locale (loose, NON toccata dagli aggiornamenti) e reindicizza. Restituisce il percorso relativo.</summary>
    public async Task<string> SaveNoteAsync(string title, string? area, string? tipo, string body)
    {
        title = string.IsNullOrWhiteSpace(title) ? "documento" : title.Trim();
        // Only the first path segment survives and invalid file-name characters become '-', so
        // "a/../b" yields "a" and the note stays one level under DataDir.
        area = SanitizeSegment(area);   // no ".." né separatori: resta dentro la cartella note
        tipo = (tipo ?? "").Trim();
        var slug = Slugify(title);

        var dir = string.IsNullOrEmpty(area) ? DataDir : Path.Combine(DataDir, area);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, slug + ".md");
        int n = 2;
        while (File.Exists(path)) path = Path.Combine(dir, $"{slug}-{n++}.md");

        var sb = new StringBuilder();
        sb.Append("---\n").Append(MdFrontmatter.Line("title", title));
        if (!string.IsNullOrEmpty(area)) sb.Append("area: ").Append(area).Append('\n');
        if (!string.IsNullOrEmpty(tipo)) sb.Append("tipo: ").Append(tipo).Append('\n');
        sb.Append("---\n\n").Append(body.TrimEnd()).Append('\n');

        await File.WriteAllTextAsync(path, sb.ToString());
        await _loader.ReloadAsync();
        return "Salvato: " + Path.GetRelativePath(DataDir, path).Replace('\\', '/');
    }

    /// <summary>Aggiorna una nota/manuale LOCALE esistente (riscrive il file) e reindicizza. I doc del package sono sola lettura: se il
    /// documento non è locale (o non esiste), ne salva uno nuovo.</summary>
    public async Task<string> UpdateNoteAsync(string slug, string title, string? area, string? tipo, string body)
    {
        var kb = _loader.Kb;
        // Only local, non-manual documents found by the resolver are rewritten in place; anything
        // else, including a package document or an unloaded KB, falls through to SaveNoteAsync and
        // creates a new file.
        if (kb is not null && kb.Resolver.TryGet(slug, out var doc) && doc is not null && !doc.IsManual && doc.IsLocal)
        {
            var path = doc.AbsolutePath;
            // se il file era sola lettura, rimuovo l'attributo per poterlo riscrivere
            if (File.Exists(path))
            {
                var attr = File.GetAttributes(path);
                if (attr.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
            }

            title = string.IsNullOrWhiteSpace(title) ? "documento" : title.Trim();
            // Unlike SaveNoteAsync, the area here is only trimmed, not sanitized, because it is
            // written into the frontmatter and does not choose the file location.
            area = (area ?? "").Trim();
            tipo = (tipo ?? "").Trim();
            var sb = new StringBuilder();
            sb.Append("---\n").Append(MdFrontmatter.Line("title", title));
            if (!string.IsNullOrEmpty(area)) sb.Append("area: ").Append(area).Append('\n');
            if (!string.IsNullOrEmpty(tipo)) sb.Append("tipo: ").Append(tipo).Append('\n');
            sb.Append("---\n\n").Append(body.TrimEnd()).Append('\n');

            await File.WriteAllTextAsync(path, sb.ToString());
            await _loader.ReloadAsync();
            return "Aggiornato: " + Path.GetRelativePath(DataDir, path).Replace('\\', '/');
        }

        return await SaveNoteAsync(title, area, tipo, body);
    }

    /// <summary>Elimina una nota/manuale LOCALE (file loose) e reindicizza. Restituisce false se il documento è del package o non è eliminabile.</summary>
    public async Task<bool> DeleteNoteAsync(string slug)
    {
        var kb = _loader.Kb;
        if (kb is null || !kb.Resolver.TryGet(slug, out var doc) || doc is null || doc.IsManual) return false;
        var path = doc.AbsolutePath;
        if (!File.Exists(path)) return false;
        // A read-only file is treated as not deletable and reported as false, instead of having
        // its attribute cleared as the update and regenerate paths do.
        if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) return false;   // sola lettura: non eliminabile
        File.Delete(path);
        try
        {
            var dir = Path.GetDirectoryName(path);
            // The data root itself is never removed, even when the last note in it is deleted;
            // only an emptied subfolder is.
            if (dir != null && !string.Equals(Path.GetFullPath(dir), Path.GetFullPath(DataDir), StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);   // pulisci cartella vuota
        }
        catch { /* best effort */ }
        await _loader.ReloadAsync();
        return true;
    }

    /// <summary>Esporta le sole note/manuali locali (loose) di questo dispositivo in un .khkbpkg da ridistribuire (es. condividere le
    /// modifiche fatte su un manuale). Restituisce un riepilogo. Gira off-thread (il packaging enumera/copia).</summary>
    public async Task<string> ExportLocalNotesAsync(string outFile, string kbName)
    {
        var kb = _loader.Kb ?? throw new InvalidOperationException("Knowledge base non caricata.");
        var local = kb.Documents.Where(d => d.IsLocal && !d.IsManual).ToList();
        if (local.Count == 0) return "Nessuna nota locale da esportare.";

        // A unique temp folder per export keeps concurrent or leftover exports from mixing files;
        // it is always deleted in finally, even on failure.
        var staging = Path.Combine(Path.GetTempPath(), "zenrelix-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            foreach (var d in local)
            {
                var dest = Path.Combine(staging, d.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(d.AbsolutePath, dest, true);
            }
            // The package id is the slug of the name, so "Note Ufficio" becomes "note-ufficio"; a
            // blank name uses "note-locali".
            var kbId = Slugify(string.IsNullOrWhiteSpace(kbName) ? "note-locali" : kbName);
            await Task.Run(() => KbPackage.CreateFull(staging, outFile, kbId, kbName, 1, DateTime.UtcNow.ToString("o"), null));
            return $"Esportate {local.Count} note in «{Path.GetFileName(outFile)}».";
        }
        finally { try { Directory.Delete(staging, recursive: true); } catch { } }
    }

    /// <summary>Cartella-area sicura: nessuna traversata (..), saldata in DataDir; ignora componenti multi-livello successivi.</summary>
    private static string SanitizeSegment(string? s)
    {
        s = (s ?? "").Trim().Replace('\\', '/');
        var first = s.IndexOf('/');
        if (first >= 0) s = s[..first];
        foreach (var ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '-');
        return s.Trim().Trim('.');
    }

    private static string Slugify(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (ch == ' ' || ch == '-' || ch == '/' || ch == '_') sb.Append('-');
        }
        // Runs of dashes collapse and edge dashes are trimmed, so " A / b_ " becomes "a-b"; input
        // with no letters or digits gives "documento".
        var slug = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), "-{2,}", "-").Trim('-');
        return slug.Length == 0 ? "documento" : slug;
    }
}
