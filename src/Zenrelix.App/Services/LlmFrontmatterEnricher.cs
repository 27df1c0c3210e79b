using Zenrelix.Ui.Abstractions;
using Zenrelix.Engine.Content;
using System.IO;
using System.Text;
using Microsoft.Extensions.AI;

namespace Zenrelix.App.Services;

/// <summary>
/// Arricchisce la KB aggiungendo a TUTTE le note <c>.md</c> prive del blocco frontmatter
/// i metadati necessari alla KB-retrieval (title, area, tipo, tags), NELLA COPIA DI STAGING.
/// La cartella sorgente NON viene toccata: il packaging parte dalla cartella arricchita.
/// </summary>
public static class LlmFrontmatterEnricher
{
    /// <summary>Copia <paramref name="sourceDir"/> in staging e arricchisce i .md senza blocco.
    /// Restituisce la root arricchita pronta per la pacchettizzazione.</summary>
    public static async Task<string> EnrichAsync(
        string sourceDir,
        ILlmFactory llm,
        CancellationToken ct = default)
    {
        var root = Path.GetFullPath(sourceDir);

        // 1. Staging: copia integrale
        var staging = Path.Combine(Path.GetTempPath(), "zenrelix-enrich-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        // The whole tree is copied, not just .md files, so the staging root can be packaged as a
        // complete replacement for the source.
        foreach (var file in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(root, file);
            var dest = Path.Combine(staging, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
            // I file sola lettura del package sorgente si azzerano sulla copia di staging
            try
            {
                var attr = File.GetAttributes(dest);
                if (attr.HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(dest, attr & ~FileAttributes.ReadOnly);
            }
            catch { /* best effort */ }
        }

        // 2. Arricchimento: solo note .md non ancora frontmatterizzate
        var chatClient = llm.Create();
        // The chat client is created once and reused for every note; notes that already have a
        // frontmatter block are left unchanged.
        foreach (var full in Directory.EnumerateFiles(staging, "*.md", SearchOption.AllDirectories))
        {
            var content = await File.ReadAllTextAsync(full, ct);
            if (Frontmatter.HasBlock(content)) continue;

            var rel = Path.GetRelativePath(staging, full).Replace('\\', '/');
            try
            {
                var block = await SuggestFrontmatterAsync(chatClient, llm, rel, content, ct);
                if (block is not null)
                    await File.WriteAllTextAsync(full, block + "\n" + content, ct);
            }
            catch { /* errore di rete/parse sul singolo file: non blocca tutto il packaging */ }
        }

        return staging;
    }

    /// <summary>Chiede al modello i metadati della nota → blocco frontmatter canonico, o <c>null</c>.</summary>
    private static async Task<string?> SuggestFrontmatterAsync(
        IChatClient client,
        ILlmFactory llm,
        string relPath,
        string content,
        CancellationToken ct)
    {
        var area = DeriveArea(relPath);
        var fileBase = Path.GetFileNameWithoutExtension(relPath);

        // Contenuto troncato: i metadati si deducono dagli heading/intro, non serve il testo intero
        var excerpt = content.Length > 4000 ? content[..4000] : content;

        var system = new ChatMessage(ChatRole.System,
            "Sei un documentalista tecnico. Ti do il contenuto di una nota Markdown priva di metadati. " +
            "Proponi metadati CONCISI e fedeli al contenuto. " +
            "Rispondi SOLO con righe chiave: valore, senza spiegazioni, senza delimitatori ---, esattamente in questo formato:\n" +
            "title: <titolo umano breve>\n" +
            "area: <area/ambito>\n" +
            "tipo: <una parola: nota|procedura|scheda|riferimento>\n" +
            "tags: <parola1, parola2, parola3>\n" +
            "Non inventare informazioni non presenti nel testo.");

        var user = new ChatMessage(ChatRole.User,
            $"Percorso: {relPath}\n" +
            $"Area suggerita dalla cartella: {area ?? "(radice)"}\n\n" +
            $"Contenuto:\n{excerpt}");

        var options = new ChatOptions { ModelId = llm.Model, MaxOutputTokens = llm.MaxOutputTokens };
        var response = await client.GetResponseAsync([system, user], options, ct);
        return BuildBlock(response.Text ?? "", area, fileBase);
    }

    /// <summary>Normalizza la risposta del modello in un blocco frontmatter canonico.</summary>
    private static string? BuildBlock(string llmText, string? folderArea, string fileBase)
    {
        string? title = null, area = null, tipo = null, tags = null;
        var lines = llmText.Replace("\r\n", "\n").Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            var colon = line.IndexOf(':');
            // A line with no colon, or with the colon first, is ignored, so model chatter without
            // "key:" is dropped.
            if (colon <= 0) continue;
            var key = line[..colon].Trim().ToLowerInvariant();
            var value = line[(colon + 1)..].Trim().Trim('"', '\'');
            if (value.Length == 0) continue;
            switch (key)
            {
                // The first value for each key wins, so a repeated key later in the reply cannot
                // override it.
                case "title" when title is null: title = value; break;
                case "area" when area is null: area = value; break;
                case "tipo" when tipo is null: tipo = value; break;
                case "tags" when tags is null: tags = value; break;
            }
        }

        // Valori mancanti: titolo dal nome file, area dalla cartella, tipo "nota"
        title ??= Humanize(fileBase);
        area ??= folderArea;
        tipo ??= "nota";

        // Chiavi title/area/tipo/tags
        var sb = new StringBuilder();
        sb.Append("---\n");
        sb.Append(MdFrontmatter.Line("title", Sanitize(title)));
        if (!string.IsNullOrWhiteSpace(area)) sb.Append("area: ").Append(Sanitize(area)).Append('\n');
        sb.Append("tipo: ").Append(Sanitize(tipo)).Append('\n');
        if (!string.IsNullOrWhiteSpace(tags)) sb.Append("tags: ").Append(Sanitize(tags)).Append('\n');
        sb.Append("---\n");
        return sb.ToString();
    }

    private static string Sanitize(string v)
    {
        v = v.Replace('\n', ' ').Replace('\r', ' ').Trim();
        // taglio prudente del valore per non inquinare l'intero documento
        if (v.Length > 200) v = v[..200];
        return v;
    }

    /// <summary>Area dalla cartella padre: <c>servizi/chiamate/nota.md</c> → <c>chiamate</c>.</summary>
    private static string? DeriveArea(string relPath)
    {
        var parts = relPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return null;
        // The area is the immediate parent folder, not the top one; a file at the root has no
        // area.
        return parts[^2];
    }

    /// <summary>Titolo umano dal nome file: <c>cessione-credito</c> → <c>Cessione credito</c>.</summary>
    private static string Humanize(string fileBase)
    {
        var t = fileBase.Replace('-', ' ').Replace('_', ' ').Trim();
        // Only the first character is capitalised: "cessione-credito" becomes "Cessione credito";
        // a name made only of separators is returned unchanged.
        return t.Length == 0 ? fileBase : char.ToUpperInvariant(t[0]) + t[1..];
    }
}
