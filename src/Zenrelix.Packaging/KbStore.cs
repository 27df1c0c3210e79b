/*
 * Keeps a registry of installed knowledge packages in one JSON state file inside the data
 * directory, with each package's files under its own install folder and `.vec` sidecars shared in
 * an index folder. Every operation reads the state through ReadState, changes files on disk, and
 * then writes the whole state back through WriteState. Install validates a package and applies it
 * as a full or delta install. Uninstall and Integrity compare the recorded file lists with what is
 * actually on disk, and MoveData relocates the whole directory.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenrelix.Packaging;

/// Store dello stato KB: i package installati sono registrati in un unico
/// file `.zenrelix-packages.json` nella dataDir, ognuno sotto la propria
/// sottocartella. I sidecar `.vec` sono condivisi tra package.
public static class KbStore
{
    /// <summary>
    /// Lives directly in dataDir and is separate from KbPackage.StateFileName, the older
    /// single-package file that ReadState migrates from and then deletes.
    /// </summary>
    public const string StateFileName = ".zenrelix-packages.json";

    /// <summary>
    /// The same options are used to read and write, so camelCase property names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Reading can change disk: if the file is absent or unparseable and legacy state exists, the
    /// migrated state is written and the legacy file removed. With neither readable, an empty state
    /// is returned.
    /// </summary>
    public static InstalledPackages ReadState(string dataDir)
    {
        var statePath = Path.Combine(dataDir, StateFileName);
        if (File.Exists(statePath))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<InstalledPackages>(File.ReadAllText(statePath), Json);
                // A file holding the JSON literal null deserializes to null and falls through to
                // migration like a parse error.
                if (parsed is not null) return parsed;
            }
            catch
            {
                // stato illeggibile: si prova la migrazione
            }
        }

        // Migrazione dal formato single-KB pre-multi-package.
        var legacy = KbPackage.ReadInstalledState(dataDir);
        if (legacy is not null)
        {
            // The migrated package gets an empty InstallRoot, so Rooted leaves its paths relative
            // to dataDir and DeleteInstallRoot never removes a folder for it.
            var migrated = new InstalledPackages(
                [new InstalledPackage(legacy.KbId, legacy.KbName, legacy.Version, "",
                    legacy.CreatedUtc, legacy.Files)]);
            WriteState(dataDir, migrated);
            // Removing the legacy file keeps the migration from running again; a failed delete is
            // ignored because the new state file is already written.
            try { File.Delete(Path.Combine(dataDir, KbPackage.StateFileName)); } catch { }
            return migrated;
        }
        return InstalledPackages.Empty;
    }

    public static void WriteState(string dataDir, InstalledPackages state)
    {
        Directory.CreateDirectory(dataDir);
        // Overwrites the entire file; callers must pass the complete state, not just the changed
        // package.
        File.WriteAllText(Path.Combine(dataDir, StateFileName), JsonSerializer.Serialize(state, Json));
    }

    /// Installa un package (completo o delta) nella dataDir, sotto la propria
    /// sottocartella, e registra lo stato.
    public static KbInstallResult Install(string pkgFile, string dataDir)
    {
        var validation = KbPackage.Validate(pkgFile);
        if (!validation.Ok || validation.Manifest is null)
            throw new InvalidOperationException("Package non valido:\n" + string.Join("\n", validation.Errors));
        var manifest = validation.Manifest;
        // Any manifest type other than "delta" is installed as a full package.
        return manifest.Type == "delta"
            ? InstallDelta(pkgFile, dataDir, manifest)
            : InstallFull(pkgFile, dataDir, manifest);
    }

    private static KbInstallResult InstallFull(string pkgFile, string dataDir, KbManifest manifest)
    {
        Directory.CreateDirectory(dataDir);
        var state = ReadState(dataDir);
        var existing = state.Packages.FirstOrDefault(p => IdEq(p.KbId, manifest.KbId));
        // A reinstall of the same kbId keeps its previous folder. Only a new or migrated package
        // gets a folder derived from the kbId.
        var installRoot = existing?.InstallRoot is { Length: > 0 } root ? root : SanitizeFolder(manifest.KbId);

        if (existing is not null)
            RemovePackageFiles(dataDir, existing);

        var files = manifest.Files.Select(f =>
            new KbFileEntry(Rooted(installRoot, f.Path), f.Sha256, f.Size)).ToList();
        // Checked after the old copy is gone, so this lists manifest paths that still exist on
        // disk from elsewhere and will be overwritten by extraction.
        var present = files.Where(f => File.Exists(Path.Combine(dataDir, f.Path.Replace('/', Path.DirectorySeparatorChar))))
                           .Select(f => f.Path).ToList();

        ExtractFilesInto(pkgFile, dataDir, installRoot, manifest);
        KbPackage.ExtractSidecar(pkgFile, dataDir);
        // Read-only is set last, after extraction and sidecars, because extraction must be able to
        // overwrite these files.
        KbPackage.SetPackageReadOnly(dataDir, files);

        var pkg = new InstalledPackage(manifest.KbId, manifest.KbName, manifest.Version,
            installRoot, manifest.CreatedUtc, files);
        WriteState(dataDir, Upsert(state, pkg));
        return new KbInstallResult(pkg, Replaced: existing is not null, present);
    }

    private static KbInstallResult InstallDelta(string pkgFile, string dataDir, KbManifest manifest)
    {
        var state = ReadState(dataDir);
        var existing = state.Packages.FirstOrDefault(p => IdEq(p.KbId, manifest.KbId))
            ?? throw new InvalidOperationException(
                $"Nessun package «{manifest.KbName}» installato: importa prima il package completo.");
        // Plain string equality: a delta based on "1.2" is rejected when "1.2.0" is installed.
        if (manifest.BaseVersion != existing.Version)
            throw new InvalidOperationException(
                $"Il delta richiede la versione {manifest.BaseVersion} ma è installata la {existing.Version}.");
        var installRoot = existing.InstallRoot;

        // Example: existing root/a.md, root/b.md; removals ["a.md"]; files ["c.md"] gives merged
        // root/b.md, root/c.md. Keys ignore case, so a delta entry differing only in case replaces
        // the old entry.
        var files = existing.Files.ToDictionary(f => f.Path, f => f, StringComparer.OrdinalIgnoreCase);
        foreach (var rel in manifest.Removals)
            files.Remove(Rooted(installRoot, rel));
        foreach (var f in manifest.Files)
        {
            var path = Rooted(installRoot, f.Path);
            files[path] = new KbFileEntry(path, f.Sha256, f.Size);
        }
        var merged = files.Values.OrderBy(f => f.Path, StringComparer.Ordinal).ToList();

        var existingPaths = existing.Files.Select(f => f.Path)
                                 .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only paths new to this package that already exist on disk are reported, mirroring the
        // full-install report.
        var present = manifest.Files
            .Select(f => Rooted(installRoot, f.Path))
            .Where(rel => !existingPaths.Contains(rel)
                          && File.Exists(Path.Combine(dataDir, rel.Replace('/', Path.DirectorySeparatorChar))))
            .ToList();

        // Removals are deleted before extraction, so a path that is both removed and added
        // ends up with its new version on disk, matching the merged list; they stay inside the root.
        foreach (var rel in manifest.Removals)
            KbPackage.DeleteRel(Path.Combine(dataDir, installRoot), rel);
        ExtractFilesInto(pkgFile, dataDir, installRoot, manifest);
        KbPackage.ExtractSidecar(pkgFile, dataDir);
        // Applied to the merged list, so untouched files from the previous version are covered
        // too.
        KbPackage.SetPackageReadOnly(dataDir, merged);

        // Vale il kbId del package già installato, con versione e data del delta.
        var pkg = new InstalledPackage(existing.KbId, existing.KbName, manifest.Version,
            installRoot, manifest.CreatedUtc, merged);
        WriteState(dataDir, Upsert(state, pkg));
        return new KbInstallResult(pkg, Replaced: true, present);
    }

    /// Rimuove un package per kbId: cancella i suoi file presenti su disco
    /// e segnala quelli già mancanti.
    public static KbUninstallResult Uninstall(string dataDir, string kbId)
    {
        // Throws when the kbId is absent; matching ignores case.
        var state = ReadState(dataDir);
        var pkg = state.Packages.FirstOrDefault(p => IdEq(p.KbId, kbId))
            ?? throw new InvalidOperationException("Package non installato.");

        var removed = new List<string>();
        var missing = new List<string>();
        foreach (var f in pkg.Files)
        {
            var abs = Path.Combine(dataDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
            // Already-missing files are reported rather than treated as an error.
            if (!File.Exists(abs)) { missing.Add(f.Path); continue; }
            KbPackage.DeleteRel(dataDir, f.Path);
            removed.Add(f.Path);
        }

        // For a migrated package with an empty root this does nothing, so only the listed files
        // are removed.
        DeleteInstallRoot(dataDir, pkg.InstallRoot);

        var remaining = state.Packages.Where(p => !IdEq(p.KbId, kbId)).ToList();
        WriteState(dataDir, new InstalledPackages(remaining));

        // File su disco che nessun package restante referenzia.
        var pkgPaths = new HashSet<string>(remaining.SelectMany(p => p.Files.Select(f => f.Path)),
                                           StringComparer.OrdinalIgnoreCase);
        // Computed after the state is rewritten, against the remaining packages only.
        var preserved = KbPackage.EnumerateFiles(dataDir)
            .Select(f => f.Rel)
            .Where(rel => !pkgPaths.Contains(rel))
            .OrderBy(r => r, StringComparer.Ordinal)
            .ToList();
        // Sidecars are matched by content hash against the remaining packages, so a hash still
        // used elsewhere keeps its `.vec`.
        PruneOrphanSidecars(dataDir, remaining);

        KbPackage.CleanEmptyDirs(dataDir);
        removed.Sort(StringComparer.Ordinal);
        missing.Sort(StringComparer.Ordinal);
        return new KbUninstallResult(pkg.Version, removed, missing, preserved);
    }

    /// Scansione d'integrità globale: per ogni package il confronto
    /// manifesto↔disco, più i file su disco che nessun package referenzia.
    public static KbIntegrity Integrity(string dataDir)
    {
        // Each recorded file is either missing, altered (hash differs, compared ignoring hex case)
        // or fine; disk files no package lists become unknown.
        var state = ReadState(dataDir);
        var disk = KbPackage.EnumerateFiles(dataDir)
            .ToDictionary(f => f.Rel, f => f.Abs, StringComparer.OrdinalIgnoreCase);
        var altered = new List<string>();
        var missing = new List<string>();
        var pkgPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pkg in state.Packages)
            foreach (var f in pkg.Files)
            {
                pkgPaths.Add(f.Path);
                if (!disk.TryGetValue(f.Path, out var abs))
                {
                    missing.Add(f.Path);
                    continue;
                }
                if (!string.Equals(KbPackage.Sha256(abs), f.Sha256, StringComparison.OrdinalIgnoreCase))
                    altered.Add(f.Path);
            }
        var unknown = disk.Keys.Where(rel => !pkgPaths.Contains(rel))
                          .OrderBy(r => r, StringComparer.Ordinal)
                          .ToList();
        altered.Sort(StringComparer.Ordinal);
        missing.Sort(StringComparer.Ordinal);
        // Reports the package count along with the sorted lists.
        return new KbIntegrity(state.Packages.Count, altered, missing, unknown);
    }

    /// Sposta l'intero contenuto della dataDir dentro un'altra cartella:
    /// rename dove possibile, altrimenti copia + cancellazione.
    public static void MoveData(string fromDir, string toDir)
    {
        fromDir = Path.GetFullPath(fromDir);
        toDir = Path.GetFullPath(toDir);
        // Paths are normalized first so "data" and "./data/.." style spellings of the same folder
        // are a no-op; the comparison ignores case.
        if (string.Equals(fromDir, toDir, StringComparison.OrdinalIgnoreCase))
            return;
        if (!Directory.Exists(fromDir))
            return;
        Directory.CreateDirectory(toDir);
        // Only the contents move; fromDir itself is left behind, empty when every move succeeds.
        foreach (var entry in Directory.EnumerateFileSystemEntries(fromDir))
        {
            var dest = Path.Combine(toDir, Path.GetFileName(entry));
            if (Directory.Exists(entry)) MoveDir(entry, dest);
            else MoveFile(entry, dest);
        }
    }

    private static void MoveDir(string src, string dest)
    {
        // Stesso volume: rename atomico. Altrimenti copia ricorsiva + delete.
        if (!Directory.Exists(dest))
        {
            // Rename is tried only when the target does not exist; otherwise the source is merged
            // into the existing folder item by item.
            try { Directory.Move(src, dest); return; }
            catch (IOException) { /* fuori volume → giù con copy */ }
        }
        Directory.CreateDirectory(dest);
        foreach (var d in Directory.EnumerateDirectories(src))
            MoveDir(d, Path.Combine(dest, Path.GetFileName(d)));
        foreach (var f in Directory.EnumerateFiles(src))
            MoveFile(f, Path.Combine(dest, Path.GetFileName(f)));
        // Failure here is ignored, so a partly copied source can remain.
        try { Directory.Delete(src, recursive: true); } catch { }
    }

    private static void MoveFile(string src, string dest)
    {
        // File.Move does not overwrite, so an existing target is made writable and deleted first.
        if (File.Exists(dest))
        {
            KbPackage.ClearReadOnly(dest);
            File.Delete(dest);
        }
        try { File.Move(src, dest); }
        catch (IOException)
        {
            File.Copy(src, dest, overwrite: true);
            // A read-only source could not be deleted after the copy, so the flag is cleared
            // first.
            KbPackage.ClearReadOnly(src);
            File.Delete(src);
        }
    }

    private static bool IdEq(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: root "kb-a" and "docs/x.md" give "kb-a/docs/x.md". Stored paths always use '/',
    /// converted to the OS separator only when touching disk.
    /// </summary>
    private static string Rooted(string installRoot, string rel) =>
        installRoot.Length == 0 ? rel : installRoot + "/" + rel;

    /// <summary>
    /// Replaces any entry with the same kbId and keeps the list ordered by display name.
    /// </summary>
    private static InstalledPackages Upsert(InstalledPackages state, InstalledPackage pkg) =>
        new(state.Packages.Where(p => !IdEq(p.KbId, pkg.KbId)).Append(pkg)
            .OrderBy(p => p.KbName, StringComparer.OrdinalIgnoreCase).ToList());

    /// Cartella di installazione derivata dal kbId (slug leggibile, no caratteri riservati).
    private static string SanitizeFolder(string kbId)
    {
        // Example: " My/KB " becomes "My-KB"; "..." trims to nothing and falls back to "kb".
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        foreach (var c in kbId.Trim())
            sb.Append(c is '/' or '\\' || Array.IndexOf(invalid, c) >= 0 ? '-' : c);
        var folder = sb.ToString().Trim('-', '.', ' ');
        return folder.Length > 0 ? folder : "kb";
    }

    private static void RemovePackageFiles(string dataDir, InstalledPackage pkg)
    {
        foreach (var f in pkg.Files)
            KbPackage.DeleteRel(dataDir, f.Path);
        DeleteInstallRoot(dataDir, pkg.InstallRoot);
    }

    /// Cancella l'albero di installazione deselezionando il read-only sull'intero sottoalbero.
    private static void DeleteInstallRoot(string dataDir, string installRoot)
    {
        // An empty root would resolve to dataDir itself, so it is skipped.
        if (installRoot.Length == 0) return;
        var abs = Path.Combine(dataDir, installRoot.Replace('/', Path.DirectorySeparatorChar));
        if (!Directory.Exists(abs)) return;
        try
        {
            // Read-only files would make the recursive delete fail, so the flag is cleared across
            // the whole subtree; any failure is swallowed.
            foreach (var f in Directory.EnumerateFiles(abs, "*", SearchOption.AllDirectories))
                KbPackage.ClearReadOnly(f);
            Directory.Delete(abs, recursive: true);
        }
        catch { }
    }

    private static void ExtractFilesInto(string pkgFile, string dataDir, string installRoot, KbManifest manifest)
    {
        using var zip = ZipFile.OpenRead(pkgFile);
        var listed = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        var baseRel = Path.Combine(dataDir, installRoot.Replace('/', Path.DirectorySeparatorChar));
        // Full path without a trailing separator, so the prefix check below appends exactly one;
        // an empty path means the current directory.
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseRel.Length == 0 ? "." : baseRel));
        foreach (var entry in zip.Entries)
        {
            // Only file entries under the files prefix are candidates; directory entries end in
            // '/'.
            if (!entry.FullName.StartsWith(KbPackage.FilesPrefix, StringComparison.Ordinal) || entry.FullName.EndsWith('/'))
                continue;
            var rel = entry.FullName[KbPackage.FilesPrefix.Length..];
            // Only entries the manifest lists, and so validated, are extracted.
            if (!listed.Contains(rel)) continue;
            var dest = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar)));
            // A listed path like "../x.md" resolves outside the install root and aborts the
            // install.
            if (!dest.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidOperationException($"Percorso non valido nel package: {entry.FullName}");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Files from an earlier install are read-only and would block the overwrite.
            KbPackage.ClearReadOnly(dest);
            entry.ExtractToFile(dest, overwrite: true);
        }
    }

    /// I `.vec` sono condivisi tra package e content-addressed: si pota quel
    /// che nessun package restante referenzia.
    private static void PruneOrphanSidecars(string dataDir, IReadOnlyList<InstalledPackage> remaining)
    {
        // Sidecars are named by content hash. Any `.vec` whose name matches no remaining file hash
        // is deleted. Undeletable files are skipped, and a missing index folder means nothing to
        // prune.
        var indexDir = Path.Combine(dataDir, KbPackage.IndexDirName);
        if (!Directory.Exists(indexDir)) return;
        var wanted = new HashSet<string>(
            remaining.SelectMany(p => p.Files.Select(f => f.Sha256)), StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(indexDir, "*.vec"))
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            if (wanted.Contains(stem)) continue;
            try { KbPackage.ClearReadOnly(file); File.Delete(file); }
            catch { }
        }
    }
}
