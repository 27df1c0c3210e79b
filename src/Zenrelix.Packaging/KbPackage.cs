using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zenrelix.Packaging;

/// <summary>
/// Costruzione, validazione e applicazione dei knowledge base package.
/// Pura: tutti i percorsi ricevuti esplicitamente.
/// </summary>
public static class KbPackage
{
    public const int Format = 1;
    public const string ManifestName = "manifest.json";
    public const string FilesPrefix = "files/";
    public const string StateFileName = ".zenrelix-state.json";
    public const string SidecarPrefix = "index/";
    public const string SidecarExt = ".vec";
    public const string IndexDirName = ".zenrelix-index";

    /// <summary>Cartelle della base dati escluse dall'inventario dei file.</summary>
    private static readonly string[] IgnoredSegments = { ".obsidian", ".claude", ".git", "templates", "ingestion", IndexDirName };

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static string Sha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static bool IsIgnored(string rel)
    {
        var parts = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return true;
        // Il file di stato installato non fa parte dell'inventario.
        if (string.Equals(parts[^1], StateFileName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(parts[^1], KbStore.StateFileName, StringComparison.OrdinalIgnoreCase)) return true;
        return parts.Any(p => IgnoredSegments.Any(s => string.Equals(p, s, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Percorsi relativi (con '/') e percorsi assoluti dei soli file da impacchettare, in ordine stabile.</summary>
    public static IReadOnlyList<(string Rel, string Abs)> EnumerateFiles(string kbDir)
    {
        var root = Path.GetFullPath(kbDir);
        var list = new List<(string Rel, string Abs)>();
        if (!Directory.Exists(root)) return list;
        foreach (var abs in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(root, abs).Replace('\\', '/');
            if (!IsIgnored(rel)) list.Add((rel, abs));
        }
        list.Sort((a, b) => string.CompareOrdinal(a.Rel, b.Rel));
        return list;
    }

    public static IReadOnlyList<KbFileEntry> ScanEntries(string kbDir) =>
        EnumerateFiles(kbDir).Select(f => new KbFileEntry(f.Rel, Sha256(f.Abs), new FileInfo(f.Abs).Length)).ToList();

    /// <summary>
    /// Controlla l'invariante "ogni PDF è catalogato in almeno un documento indice (tipo: indice-…)
    /// o referenziato da una nota". Restituisce le violazioni trovate; vuoto = KB coerente.
    /// Pura, nessun I/O oltre a leggere i file passati.
    /// </summary>
    public static IReadOnlyList<string> CheckManualsConsistency(string kbDir)
    {
        var files = EnumerateFiles(kbDir);
        var pdfs = files.Where(f => f.Rel.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        var violations = new List<string>();
        if (pdfs.Count == 0) return violations;

        // Concatena i testi dei documenti indice in una stringa e dei restanti documenti in un'altra
        // una sola scansione per gruppo, poi una ricerca Contains per PDF.
        var indexText = new System.Text.StringBuilder();
        var allText = new System.Text.StringBuilder();
        bool hasIndex = false;
        foreach (var (rel, abs) in files)
        {
            if (!rel.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) continue;
            string text;
            try { text = File.ReadAllText(abs); }
            catch { continue; }

            allText.Append(text).Append('\n');
            if (IsIndexDoc(text))
            {
                indexText.Append(text).Append('\n');
                hasIndex = true;
            }
        }

        if (!hasIndex)
        {
            violations.Add($"Manca un documento indice (tipo: indice-…); {pdfs.Count} PDF non catalogati.");
            return violations;
        }

        var idx = indexText.ToString();
        var all = allText.ToString();
        foreach (var pdf in pdfs)
        {
            var name = Path.GetFileName(pdf.Rel);
            if (!idx.Contains(name, StringComparison.OrdinalIgnoreCase) &&
                !all.Contains(name, StringComparison.OrdinalIgnoreCase))
                violations.Add($"PDF non catalogato in alcun indice né referenziato da una nota: {pdf.Rel}");
        }
        return violations;
    }

    /// <summary>
    /// Vero se il testo contiene una riga `tipo:` valorizzata come `indice-*`.
    /// Identificazione del tipo indice da proprietà esplicita, indipendente dal nome file e dal percorso.
    /// </summary>
    private static bool IsIndexDoc(string text)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(text, @"(?m)^\s*tipo:\s*indice-\S+");
    }

    // ------------------------------------------------------------------
    // Costruzione
    // ------------------------------------------------------------------

    public static KbManifest CreateFull(string kbDir, string outFile, string kbId, string kbName, int version, string createdUtc, IReadOnlyDictionary<string, byte[]>? sidecar = null)
    {
        var files = ScanEntries(kbDir);
        var manifest = new KbManifest(Format, kbId, kbName, "full", version, 0, createdUtc, files, Array.Empty<string>());
        WriteZip(outFile, manifest, kbDir, files.Select(f => f.Path), sidecar);
        return manifest;
    }

    /// <summary>
    /// Confronta lo stato corrente del knowledge base con il manifest installato: includi i file
    /// nuovi/modificati, dichiara rimossi quelli spariti.
    /// </summary>
    public static KbManifest CreateDelta(string kbDir, string outFile, KbManifest baseManifest, int version, string createdUtc, IReadOnlyDictionary<string, byte[]>? sidecar = null)
    {
        var current = ScanEntries(kbDir);
        var baseByPath = baseManifest.Files.ToDictionary(f => f.Path, f => f.Sha256, StringComparer.OrdinalIgnoreCase);
        var currentPaths = new HashSet<string>(current.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

        var changed = current.Where(f => !baseByPath.TryGetValue(f.Path, out var oldHash) || !string.Equals(oldHash, f.Sha256, StringComparison.OrdinalIgnoreCase)).ToList();
        var removals = baseManifest.Files.Where(f => !currentPaths.Contains(f.Path)).Select(f => f.Path).ToList();

        var manifest = new KbManifest(Format, baseManifest.KbId, baseManifest.KbName, "delta", version, baseManifest.Version, createdUtc, changed, removals);
        var usedSidecar = sidecar == null ? null : changed.Where(f => sidecar.ContainsKey(f.Sha256)).DistinctBy(f => f.Sha256, StringComparer.OrdinalIgnoreCase).ToDictionary(f => f.Sha256, f => sidecar[f.Sha256], StringComparer.OrdinalIgnoreCase);
        WriteZip(outFile, manifest, kbDir, changed.Select(f => f.Path), usedSidecar);
        return manifest;
    }

    private static void WriteZip(string outFile, KbManifest manifest, string kbDir, IEnumerable<string> filePaths, IReadOnlyDictionary<string, byte[]>? sidecar = null)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(outFile));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (File.Exists(outFile)) File.Delete(outFile);

        using var zip = ZipFile.Open(outFile, ZipArchiveMode.Create);
        var mEntry = zip.CreateEntry(ManifestName, CompressionLevel.Optimal);
        using (var writer = new StreamWriter(mEntry.Open(), new UTF8Encoding(false))) writer.Write(JsonSerializer.Serialize(manifest, Json));

        foreach (var rel in filePaths)
        {
            var abs = Path.Combine(kbDir, rel.Replace('/', Path.DirectorySeparatorChar));
            zip.CreateEntryFromFile(abs, FilesPrefix + rel, CompressionLevel.Optimal);
        }

        if (sidecar != null)
            foreach (var (path, vec) in sidecar)
                using (var stream = zip.CreateEntry(SidecarPrefix + path + SidecarExt, CompressionLevel.Optimal).Open())
                    stream.Write(vec, 0, vec.Length);
    }

    // ------------------------------------------------------------------
    // Validazione
    // ------------------------------------------------------------------

    /// <summary>Legge solo il manifest dal package, senza validare i contenuti.</summary>
    public static KbManifest? ReadManifest(string pkgFile)
    {
        using var zip = ZipFile.OpenRead(pkgFile);
        var entry = zip.GetEntry(ManifestName);
        if (entry == null) return null;
        using var reader = new StreamReader(entry.Open());
        return JsonSerializer.Deserialize<KbManifest>(reader.ReadToEnd(), Json);
    }

    public static IReadOnlyList<string> DuplicatePaths(IEnumerable<string> paths) =>
        paths.GroupBy(p => p, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Controlla formato, tipo, file presenti e hash. Condizione preliminare di ogni applicazione.</summary>
    public static KbValidation Validate(string pkgFile)
    {
        if (!File.Exists(pkgFile)) return KbValidation.Fail("Package inesistente.");

        KbManifest manifest;
        try { manifest = ReadManifest(pkgFile)!; if (manifest == null) return KbValidation.Fail("Manifest mancante."); }
        catch (Exception exc) { return KbValidation.Fail("Manifest illeggibile: " + exc.Message); }

        if (manifest.Format > Format) return KbValidation.Fail($"Formato package non supportato ({manifest.Format}).", manifest);
        if (manifest.Type is not ("full" or "delta")) return KbValidation.Fail("Tipo package non valido.", manifest);

        var errors = new List<string>();
        using (var zip = ZipFile.OpenRead(pkgFile))
        {
            foreach (var file in manifest.Files)
            {
                var entry = zip.GetEntry(FilesPrefix + file.Path);
                if (entry == null) { errors.Add("File mancante nel package: " + file.Path); continue; }
                using var stream = entry.Open();
                var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase)) errors.Add("Hash non valido: " + file.Path);
            }

            foreach (var dup in DuplicatePaths(manifest.Files.Select(f => f.Path))) errors.Add("Percorso duplicato nel manifest: " + dup);
        }
        return errors.Count == 0 ? new KbValidation(true, manifest, Array.Empty<string>()) : new KbValidation(false, manifest, errors);
    }

    // ------------------------------------------------------------------
    // Applicazione
    // ------------------------------------------------------------------

    /// <summary>
    /// Sostituisce il contenuto versionato del knowledge base con quello del package full:
    /// cancella i file del package installato, poi decomprime il package.
    /// Per il primo aggiornamento (nessuno stato installato) la pulizia è totale.
    /// Lo stato è scritto per ultimo: un'interruzione lascia lo stato precedente,
    /// così l'operazione è ripetibile.
    /// </summary>
    public static KbApplyResult ApplyFull(string pkgFile, string dataDir)
    {
        var v = Validate(pkgFile);
        if (!v.Ok || v.Manifest == null) throw new InvalidOperationException("Package non valido: " + string.Join("; ", v.Errors));
        var manifest = v.Manifest;
        if (manifest.Type != "full") throw new InvalidOperationException("Atteso un package full.");

        Directory.CreateDirectory(dataDir);
        var installed = ReadInstalledState(dataDir);
        var newPaths = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var added = new List<string>();

        if (installed == null)
        {
            // Primo aggiornamento: nessun file riconosciuto dal produttore — sostituzione totale.
            // Uno stato presente ma illeggibile non è un primo aggiornamento: i file restano.
            if (!File.Exists(Path.Combine(dataDir, StateFileName))) ClearDir(dataDir);
        }
        else
        {
            var oldPaths = new HashSet<string>(installed.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            // Prima i file del package installato: sostituzione logica del contenuto versionato.
            foreach (var rel in oldPaths) DeleteRel(dataDir, rel);
            added = EnumerateFiles(dataDir).Select(f => f.Rel).Where(rel => !oldPaths.Contains(rel) && newPaths.Contains(rel)).ToList();
            CleanEmptyDirs(dataDir);
        }

        ExtractFiles(pkgFile, dataDir, manifest);

        // Sidecar di ricerca precaricato (`index/*.vec`), se presente nel package.
        var indexDir = Path.Combine(dataDir, IndexDirName);
        if (Directory.Exists(indexDir)) Directory.Delete(indexDir, true);
        ExtractSidecar(pkgFile, dataDir);

        // Stato installato in forma di manifest full.
        var state = manifest with { Files = manifest.Files, Removals = Array.Empty<string>() };
        WriteState(dataDir, state);
        SetPackageReadOnly(dataDir, state.Files);
        return new KbApplyResult(state, added);
    }

    /// <summary>
    /// Applica un delta: verifica la base, rimuove i file dichiarati, estrae quelli
    /// nuovi/modificati e aggiorna lo stato. Tutto ripetibile — rieseguirlo approda allo stesso esito.
    /// </summary>
    public static KbApplyResult ApplyDelta(string pkgFile, string dataDir, KbManifest installed)
    {
        var v = Validate(pkgFile);
        if (!v.Ok || v.Manifest == null) throw new InvalidOperationException("Package non valido: " + string.Join("; ", v.Errors));
        var manifest = v.Manifest;
        if (manifest.Type != "delta") throw new InvalidOperationException("Atteso un package delta.");
        if (manifest.BaseVersion != installed.Version)
            throw new InvalidOperationException($"Il delta richiede la versione {manifest.BaseVersion} ma è installata la {installed.Version}.");

        var before = new HashSet<string>(EnumerateFiles(dataDir).Select(f => f.Rel).Where(rel => !installed.Files.Any(i => string.Equals(i.Path, rel, StringComparison.OrdinalIgnoreCase))), StringComparer.OrdinalIgnoreCase);
        var added = manifest.Files.Select(f => f.Path).Where(before.Contains).ToList();

        foreach (var rel in manifest.Removals) DeleteRel(dataDir, rel);

        ExtractFiles(pkgFile, dataDir, manifest);
        ExtractSidecar(pkgFile, dataDir);

        var byPath = installed.Files.ToDictionary(f => f.Path, f => f, StringComparer.OrdinalIgnoreCase);
        foreach (var rel in manifest.Removals) byPath.Remove(rel);
        foreach (var f in manifest.Files) byPath[f.Path] = f;

        var merged = byPath.Values.OrderBy(f => f.Path, StringComparer.Ordinal).ToList();
        var state = new KbManifest(Format, installed.KbId, installed.KbName, "full", manifest.Version, 0, manifest.CreatedUtc, merged, Array.Empty<string>());
        WriteState(dataDir, state);
        SetPackageReadOnly(dataDir, state.Files);
        return new KbApplyResult(state, added);
    }

    /// <summary>Rimuove i file del knowledge base, conservando quelli non appartenenti al package.</summary>
    public static KbUninstallResult Uninstall(string dataDir)
    {
        var installed = ReadInstalledState(dataDir);
        if (installed == null) return new KbUninstallResult(0, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

        var statePaths = new HashSet<string>(installed.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var preserved = EnumerateFiles(dataDir).Select(f => f.Rel).Where(rel => !statePaths.Contains(rel)).OrderBy(r => r, StringComparer.Ordinal).ToList();
        var removed = new List<string>();
        var missing = new List<string>();
        foreach (var file in installed.Files)
        {
            if (!File.Exists(Path.Combine(dataDir, file.Path.Replace('/', Path.DirectorySeparatorChar)))) { missing.Add(file.Path); continue; }
            DeleteRel(dataDir, file.Path);
            removed.Add(file.Path);
        }

        var state = Path.Combine(dataDir, StateFileName);
        if (File.Exists(state)) File.Delete(state);
        CleanEmptyDirs(dataDir);
        removed.Sort(StringComparer.Ordinal);
        missing.Sort(StringComparer.Ordinal);
        return new KbUninstallResult(installed.Version, removed, missing, preserved);
    }

    /// <summary>Confronta il contenuto versionato con lo stato installato (sola verifica).</summary>
    public static KbIntegrity Integrity(string dataDir)
    {
        var installed = ReadInstalledState(dataDir);
        var onDisk = EnumerateFiles(dataDir).ToDictionary(f => f.Rel, f => f.Abs, StringComparer.OrdinalIgnoreCase);
        var modified = new List<string>();
        var missing = new List<string>();
        var added = new List<string>();
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (installed != null)
        {
            foreach (var file in installed.Files)
            {
                known.Add(file.Path);
                if (!onDisk.TryGetValue(file.Path, out var abs)) { missing.Add(file.Path); continue; }
                if (!string.Equals(Sha256(abs), file.Sha256, StringComparison.OrdinalIgnoreCase)) modified.Add(file.Path);
            }
        }

        foreach (var rel in onDisk.Keys) if (!known.Contains(rel)) added.Add(rel);
        modified.Sort(StringComparer.Ordinal);
        missing.Sort(StringComparer.Ordinal);
        added.Sort(StringComparer.Ordinal);
        return new KbIntegrity(installed?.Version ?? 0, modified, missing, added);
    }

    // ------------------------------------------------------------------
    // Helper
    // ------------------------------------------------------------------

    private static void ExtractFiles(string pkgFile, string dataDir, KbManifest manifest)
    {
        using var zip = ZipFile.OpenRead(pkgFile);
        var listed = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.Ordinal);
        foreach (var entry in zip.Entries)
        {
            if (!entry.FullName.StartsWith(FilesPrefix, StringComparison.Ordinal) || entry.FullName.EndsWith('/')) continue;
            var rel = entry.FullName[FilesPrefix.Length..];
            if (!listed.Contains(rel)) continue; // solo i file del manifest, validati
            var dest = Inside(dataDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            ClearReadOnly(dest);
            entry.ExtractToFile(dest, true);
        }
    }

    /// <summary>Estrae i sidecar di ricerca precaricati in <c>&lt;dataDir&gt;/.zenrelix-index/&lt;nome&gt;.vec</c>.</summary>
    internal static void ExtractSidecar(string pkgFile, string dataDir)
    {
        using var zip = ZipFile.OpenRead(pkgFile);
        var indexDir = Path.Combine(dataDir, IndexDirName);
        foreach (var entry in zip.Entries)
        {
            if (!entry.FullName.StartsWith(SidecarPrefix, StringComparison.Ordinal) || entry.FullName.EndsWith('/')) continue;
            var rel = entry.FullName[SidecarPrefix.Length..];
            if (rel.Contains('/') || rel.Contains('\\')) continue; // solo voci al primo livello
            Directory.CreateDirectory(indexDir);
            var dest = Path.Combine(indexDir, rel);
            ClearReadOnly(dest);
            entry.ExtractToFile(dest, true);
        }
    }

    internal static void DeleteRel(string dataDir, string rel)
    {
        var dest = Inside(dataDir, rel);
        if (!File.Exists(dest)) return;
        ClearReadOnly(dest);
        File.Delete(dest);
    }

    /// <summary>Percorso assoluto di <paramref name="rel"/> dentro <paramref name="dir"/>; rifiuta quelli che ne escono.</summary>
    private static string Inside(string dir, string rel)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        var dest = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!dest.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException("Percorso non valido nel package: " + rel);
        return dest;
    }

    /// <summary>
    /// Imposta l'attributo di sola lettura sui file applicati dal package. Un'estrazione
    /// successiva toglie prima l'attributo per poterli sovrascrivere.
    /// </summary>
    internal static void SetPackageReadOnly(string dataDir, IReadOnlyList<KbFileEntry> files)
    {
        foreach (var file in files)
        {
            var dest = Path.Combine(dataDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(dest)) continue;
            try { File.SetAttributes(dest, File.GetAttributes(dest) | FileAttributes.ReadOnly); }
            catch { /* best-effort: sola lettura è protezione, non condizione di validità */ }
        }
    }

    /// <summary>Toglie l'attributo di sola lettura a un file prima di toccarlo.</summary>
    internal static void ClearReadOnly(string path)
    {
        if (!File.Exists(path)) return;
        var attrs = File.GetAttributes(path);
        if (attrs.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
    }

    /// <summary>Elimina le cartelle vuote lasciate da cancellazioni.</summary>
    internal static void CleanEmptyDirs(string dir)
    {
        // Percorsi più lunghi prima: i figli svuotati rendono vuoti i genitori nella stessa passata.
        foreach (var sub in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(p => p.Length))
        {
            try { if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub); }
            catch { /* cartella non vuota o in uso: va bene così */ }
        }
    }

    private static void ClearDir(string dir)
    {
        foreach (var file in Directory.EnumerateFiles(dir)) { ClearReadOnly(file); File.Delete(file); }
        foreach (var sub in Directory.EnumerateDirectories(dir)) Directory.Delete(sub, true);
    }

    public static KbManifest? ReadInstalledState(string dataDir)
    {
        var path = Path.Combine(dataDir, StateFileName);
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<KbManifest>(File.ReadAllText(path), Json); }
        catch { return null; }
    }

    public static void WriteState(string dataDir, KbManifest manifest)
    {
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(Path.Combine(dataDir, StateFileName), JsonSerializer.Serialize(manifest, Json));
    }
}
