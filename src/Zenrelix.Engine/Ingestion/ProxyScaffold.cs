namespace Zenrelix.Engine.Ingestion;

/// <summary>
/// Supporto alla scrittura manuale delle note-proxy. Due pezzi:
///
///  1. **Scaffold** — lo skeleton del tipo note-proxy: frontmatter
///     `pdf-source` + corpo a sezioni, col principio «la nota trova, la
///     tavola mostra». È l'ossatura che l'operatore compila.
///
///  2. **Prompt portabile** — lo stesso capitolato in forma di documento
///     autonomo, senza path di prodotto e senza dipendenze da infrastruttura:
///     è il pezzo che circola coi PDF.
///
/// Funzioni pure: nessun accesso al file system o alla rete.
/// </summary>
public static class ProxyScaffold
{
    /// <summary>
    /// Skeleton di nota-proxy di una tavola. Il metadato `pdf-source` è il
    /// basename del PDF (il match è per cartella + basename). Le sezioni del
    /// corpo descrivono ciò che la tavola mostra.
    /// </summary>
    public static string BuildProxySkeleton(
        string pdfFileName, string title, string? area = null,
        string tipo = "tavola", string? sigla = null)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("---\n");
        // Quoted where YAML-significant characters such as `:` or `#` would change how the
        // frontmatter parses.
        sb.Append(Content.MdFrontmatter.Line(ProxyPairing.PdfSourceKey, pdfFileName));
        sb.Append(Content.MdFrontmatter.Line("title", title));
        // Optional keys are omitted entirely rather than written empty.
        if (!string.IsNullOrWhiteSpace(area)) sb.Append("area: ").Append(area).Append('\n');
        sb.Append("tipo: ").Append(tipo).Append('\n');
        if (!string.IsNullOrWhiteSpace(sigla)) sb.Append("sigla: ").Append(sigla).Append('\n');
        sb.Append("---\n\n");

        sb.Append("# ").Append(title).Append("\n\n");
        sb.Append("> Nota-proxy della tavola `").Append(pdfFileName).Append("`. ");
        sb.Append("Descrivi qui, in prosa cercabile, cosa mostra la tavola: la nota trova, la tavola mostra.\n\n");
        sb.Append("## Cosa rappresenta\n\n");
        sb.Append("_(elenca sistemi, locali, componenti, sigle e relazioni visibili nella tavola)_\n\n");
        sb.Append("## Dettagli utili alla ricerca\n\n");
        sb.Append("_(etichette, codici, riferimenti incrociati ad altre tavole/documenti)_\n");
        return sb.ToString();
    }

    /// <summary>
    /// Prompt portabile: incollandolo con il PDF in una chat qualsiasi produce
    /// la nota-proxy nel formato giusto. Deliberatamente self-contained — zero
    /// riferimenti a ingest, platform o codice.
    /// </summary>
    public static string BuildPortablePrompt(string pdfFileName, string? title = null, string? area = null)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("Sei un tecnico documentalista. Ti fornisco la tavola/disegno `").Append(pdfFileName).Append('`');
        if (!string.IsNullOrWhiteSpace(area)) sb.Append(" (area: ").Append(area).Append(')');
        sb.Append(".\n\n");

        sb.Append("Il testo estraibile da questa tavola è debole e non adatto alla ricerca semantica. ");
        sb.Append("Il tuo compito è scrivere una NOTA-PROXY in italiano, in prosa cercabile, che descriva ");
        sb.Append("fedelmente cosa la tavola mostra (principio: «la nota trova, la tavola mostra»).\n\n");

        sb.Append("Requisiti:\n");
        // The key comes from ProxyPairing so the prompt and the pairing stay on the same
        // frontmatter name.
        sb.Append("- Restituisci un file Markdown con frontmatter YAML contenente: `")
          .Append(ProxyPairing.PdfSourceKey).Append(": ").Append(pdfFileName).Append("`, `title`, `area`, `tipo: tavola` (e `sigla` se presente).\n");
        if (!string.IsNullOrWhiteSpace(title)) sb.Append("- Titolo proposto: ").Append(title).Append(".\n");
        sb.Append("- Nel corpo: elenca sistemi, locali, componenti, sigle e relazioni visibili; ");
        sb.Append("includi etichette e codici utili alla ricerca; niente invenzioni non presenti nella tavola.\n");
        // The saved name must keep the PDF's basename and folder, since pairing matches on folder
        // and only the frontmatter reference points to the PDF.
        sb.Append("- Salva la nota nella STESSA cartella del PDF con lo stesso basename (es. `").Append(TwinMdName(pdfFileName)).Append("`).\n");
        return sb.ToString();
    }

    /// <summary>Basename del `.md` gemello di un PDF (formula Obsidian).</summary>
    public static string TwinMdName(string pdfFileName)
    {
        var dot = pdfFileName.LastIndexOf('.');
        // `dot > 0` keeps a leading-dot name whole: `.pdf` becomes `.pdf.md`, while `A1.v2.pdf`
        // becomes `A1.v2.md`.
        var stem = dot > 0 ? pdfFileName[..dot] : pdfFileName;
        return stem + ".md";
    }
}
