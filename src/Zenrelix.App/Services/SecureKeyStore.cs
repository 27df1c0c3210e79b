using System.Security.Cryptography;
using System.Text;

namespace Zenrelix.App.Services;

/// <summary>
/// Cifra le API key con DPAPI (per utente Windows) e le tiene sotto %LOCALAPPDATA%\ZenreLix, così non
/// finiscono negli appsettings. Un file per provider con nome stabile (apikey-{provider}.dat).
/// </summary>
public static class SecureKeyStore
{
    /// <summary>
    /// The same entropy is required to decrypt; changing it makes every saved key unreadable, which
    /// Load reports as null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZenreLix/AiKey/v1");
    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenreLix");
    /// <summary>
    /// Lowercased so the enum name "DeepSeek" and the plain name "deepseek" share one file.
    /// </summary>
    private static string FileFor(string name) => Path.Combine(Dir, "apikey-" + name.ToLowerInvariant() + ".dat");
    private static string FileFor(AiProvider p) => FileFor(p.ToString());
    // Nome dello slot della key di Tavily.
    public const string TavilyKey = "tavily";
    // Vecchio slot unico (apikey.dat): al primo uso della classe lo si sposta sulla key di DeepSeek.
    private static string LegacyFile => Path.Combine(Dir, "apikey.dat");

    static SecureKeyStore()
    {
        // Runs once per process; the move happens only when the DeepSeek slot is empty, so an
        // existing key is never overwritten.
        try { if (File.Exists(LegacyFile) && !File.Exists(FileFor(AiProvider.DeepSeek))) File.Move(LegacyFile, FileFor(AiProvider.DeepSeek)); }
        catch { /* best-effort: non blocca l'app se non riesce */ }
    }

    public static bool Has(AiProvider p) => Has(p.ToString());
    public static void Save(AiProvider p, string apiKey) => Save(p.ToString(), apiKey);
    public static string? Load(AiProvider p) => Load(p.ToString());
    public static void Clear(AiProvider p) => Clear(p.ToString());

    // Per nome: idem, file apikey-{name}.dat, senza passare dall'enum.
    public static bool Has(string name) => File.Exists(FileFor(name));
    public static void Save(string name, string apiKey)
    {
        Directory.CreateDirectory(Dir);
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllText(FileFor(name), Convert.ToBase64String(blob));
    }
    public static string? Load(string name)
    {
        try
        {
            var f = FileFor(name);
            if (!File.Exists(f)) return null;
            var blob = Convert.FromBase64String(File.ReadAllText(f));
            // With CurrentUser scope, a file copied to another Windows user or machine fails to
            // decrypt, and Load returns null.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }
    public static void Clear(string name) { try { if (File.Exists(FileFor(name))) File.Delete(FileFor(name)); } catch { } }
}
