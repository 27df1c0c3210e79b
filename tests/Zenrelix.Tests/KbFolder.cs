/*
 * Creates throwaway test folders: Make opens a new temp directory prefixed "zx-" and writes each
 * relative path and text into it through Write.
 */
namespace Zenrelix.Tests;

/// <summary>Cartella temporanea riempita con i file dati (percorso relativo → testo).</summary>
internal static class KbFolder
{
    public static string Make(params (string Rel, string Text)[] files)
    {
        var root = Directory.CreateTempSubdirectory("zx-").FullName;
        foreach (var (rel, text) in files) Write(root, rel, text);
        return root;
    }

    public static void Write(string root, string rel, string text)
    {
        var path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Clears the attributes first so a file marked read-only can still be overwritten;
        // WriteAllText would otherwise throw on it.
        if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
        File.WriteAllText(path, text);
    }
}
