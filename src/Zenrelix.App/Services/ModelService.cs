using System.Net.Http;
using System.Security.Cryptography;

namespace Zenrelix.App.Services;

/// <summary>
/// Scarica il modello semantico (ONNX) e il tokenizzatore SentencePiece quando una KB ne ha bisogno ma non c'è.
/// Il modello non viaggia col package: viene scaricato dal feed indicato nella configurazione, file per file
/// secondo il manifest del feed, verificando lo SHA-256 di ciascun file prima di metterlo nella cartella del modello.
/// </summary>
public sealed class ModelService
{
    private readonly AppConfig _config;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(60) };
    private sealed record ModelFile(string Name, string Sha256, long Size);
    private sealed record ModelManifest(string ModelId, ModelFile[] Files);
    public bool IsDownloading { get; private set; }
    public int ProgressPercent { get; private set; }
    public string Status { get; private set; } = "";
    public event Action? Changed;

    public ModelService(AppConfig config) => _config = config;

    public string ModelDir => Path.Combine(AppConfig.LocalDir, "model");

    // Il modello è pronto solo se ci sono i due file che servono a ONNX (model.onnx + sentencepiece.bpe.model).
    private bool ModelPresent =>
        File.Exists(Path.Combine(ModelDir, "model.onnx")) &&
        File.Exists(Path.Combine(ModelDir, "sentencepiece.bpe.model"));

    /// <summary>Garantisce la presenza del modello: se i file ci sono già non fa nulla; altrimenti legge il manifest
    /// dal feed, scarica i file mancanti o diversi e ne verifica lo SHA-256.</summary>
    public async Task EnsureModelAsync()
    {
        // The presence of the two files is enough here; hashes are not rechecked on later runs.
        if (ModelPresent) return;
        var url = _config.EffectiveModelFeedUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            IsDownloading = true; ProgressPercent = 0; Status = "Preparo il modello semantico…"; Notify();
            var baseUrl = url.TrimEnd('/') + "/";

            var manifest = await GetManifestAsync(baseUrl);
            // Returning here still runs the finally block, so IsDownloading is cleared and
            // listeners are notified.
            if (manifest == null || manifest.Files.Length == 0) { Status = "Manifest modello non disponibile."; return; }
            Directory.CreateDirectory(ModelDir);

            var total = manifest.Files.Sum(f => f.Size);
            var done = 0L;
            foreach (var f in manifest.Files)
            {
                // The path is resolved before any write, so a manifest name containing ".." or a
                // rooted path throws instead of writing outside the model folder.
                var dest = ResolveModelPath(f.Name);
                // A file already present with a matching hash is skipped, but its size still
                // counts toward done, so percentages stay relative to the whole manifest.
                if (File.Exists(dest) && await Task.Run(() => Sha256(dest)) == f.Sha256) { done += f.Size; continue; }
                Status = "Scarico il modello semantico (" + f.Name + ")…"; Notify();
                await DownloadVerifiedAsync(baseUrl + f.Name, dest, f.Sha256, total, done);
                done += f.Size;
            }

            // Written only after every file has been verified; any exception earlier leaves no
            // state file.
            File.WriteAllText(Path.Combine(ModelDir, ".model-state.json"), System.Text.Json.JsonSerializer.Serialize(new { modelId = manifest.ModelId }));
            Status = "Modello pronto.";
        }
        catch (Exception ex) { Status = "Modello non scaricato (ricerca semantica disattivata): " + ex.Message; }
        finally { IsDownloading = false; Notify(); }
    }

    // model-manifest.json reso dal feed; nessun modello di riserva: feed incompleto o errato disattiva la ricerca semantica.
    private static async Task<ModelManifest?> GetManifestAsync(string baseUrl)
    {
        try
        {
            // Any network or JSON error yields null, which the caller reports as an unavailable
            // manifest.
            return System.Text.Json.JsonSerializer.Deserialize<ModelManifest>(await Http.GetStringAsync(baseUrl + "model-manifest.json"), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    // Scarica in un file temporaneo, verifica SHA-256, poi rinomina.
    private async Task DownloadVerifiedAsync(string url, string dest, string expectedSha, long total, long alreadyDone)
    {
        var tmp = dest + ".part";
        using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                var input = await resp.Content.ReadAsStreamAsync();
                await using (input)
                await using (var output = File.Create(tmp))
                {
                    var buffer = new byte[1024 * 1024];
                    long fileDone = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read));
                        sha.AppendData(buffer, 0, read);
                        fileDone += read;
                        // For example, 300 MB already done plus 50 MB of this file out of 500 MB
                        // gives 70; Notify fires only when this integer changes, not on every
                        // buffer.
                        var pct = total > 0 ? (int)((alreadyDone + fileDone) * 100 / total) : 0;
                        if (pct != ProgressPercent) { ProgressPercent = pct; Notify(); }
                    }
                }
            }

            // The hex digest is compared case-insensitively, so manifest hashes in either case
            // match.
            if (!string.Equals(Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant(), expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(tmp); } catch { }
                throw new InvalidOperationException("SHA-256 non corrisponde per " + Path.GetFileName(dest) + ".");
            }

            // The real name appears only after the hash check, so a partial or corrupt download
            // never sits there; the old file is deleted first because File.Move does not
            // overwrite.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }
    }

    // Percorso di un file del manifest, che deve restare dentro la cartella del modello.
    private string ResolveModelPath(string name)
    {
        var root = Path.GetFullPath(ModelDir);
        var full = Path.GetFullPath(Path.Combine(root, name));
        // The trailing separator stops a sibling folder such as "model2" from passing the prefix
        // test for "model".
        var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Nome file non valido nel manifest: " + name + ".");
        return full;
    }

    private static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    private void Notify() => Changed?.Invoke();
}
