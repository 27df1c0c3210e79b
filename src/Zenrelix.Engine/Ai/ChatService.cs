using System.Text.Json;
using Zenrelix.Engine.Search;
using Microsoft.Extensions.AI;

namespace Zenrelix.Engine.Ai;

/// Un manuale in catalogo.
public sealed record ManualInfo(string Slug, string Title, string Area, string Tipo);

/// Servizio di chat KB-RAG basato su Microsoft.Extensions.AI. Si collega al
/// SemanticIndex esponendo al modello questi tool:
///   - search_kb: cerca nella knowledge base e restituisce i risultati — con numeri [n] pronti
///     per le citazioni — al modello, che sintetizza la risposta.
///   - list_manuals: elenca, raggruppati per area, tutti i manuali in catalogo.
///   - search_web: ricerca su Internet (OPZIONALE).
public sealed class ChatService
{
    /// Prompt di sistema dell'assistente.
    public const string SystemPrompt =
        "Sei un tecnico esperto a supporto di una Sala del Regno: impianti audio-video, antintrusione, " +
        "videosorveglianza, climatizzazione, rete e relativi manuali. Aiuti il personale a capire gli " +
        "impianti, a eseguire procedure e a redigere documentazione. Rispondi in italiano, in modo " +
        "concreto e pratico.\n" +
        "STRUMENTI: hai `list_manuals` per elencare i manuali (PDF) disponibili — usalo quando l'utente " +
        "chiede QUALI manuali ci sono o se esiste il manuale di un apparato. Hai `search_kb` per " +
        "cercare CONTENUTI nella knowledge base. USA search_kb ogni volta che la domanda riguarda " +
        "impianti, manuali, procedure o configurazioni della Sala — anche per i follow-up: riformula " +
        "la query in forma autonoma usando il contesto della conversazione (es. risolvi 'e per l'altro " +
        "impianto?' nel nome dell'impianto di cui si stava parlando). Puoi chiamarlo più volte se servono " +
        "aspetti diversi. Rispondi USANDO le informazioni restituite dal tool; se non restituisce nulla " +
        "di pertinente, dillo chiaramente senza inventare. Per chiacchiere generiche puoi rispondere " +
        "senza tool.\n" +
        "CITAZIONI: cita SEMPRE con [n] ogni affermazione che deriva dalla KB, subito dopo l'affermazione, " +
        "usando i numeri [n] restituiti da `search_kb` — così l'utente può aprire la fonte esatta (la nota " +
        "alla sezione, il manuale alla pagina). Non raggruppare le citazioni alla fine.\n" +
        "FOTO: alcune schede della knowledge base descrivono una fotografia. Quando `search_kb` restituisce " +
        "una scheda del genere, subito sotto la riga [n] compare la riga `Foto allegata: <percorso>`. Se " +
        "quella foto documenta ciò che stai affermando, INCORPORALA scrivendo ![[<percorso>]] — oppure " +
        "![[<percorso>|didascalia]] per darle una didascalia — su una riga a sé, subito dopo l'affermazione " +
        "che la foto documenta, IN AGGIUNTA alla citazione [n] (non al suo posto). Usa SOLO i percorsi " +
        "esatti restituiti da `search_kb`: un percorso che non esiste nella knowledge base NON viene mostrato " +
        "(resta testo grezzo nella risposta), quindi non inventare mai nomi di file e non modificare il " +
        "percorso ricevuto. Non incorporare la stessa foto più di una volta nella stessa risposta e non " +
        "incorporarne quando la domanda non riguarda ciò che mostrano.\n" +
        "FORMATTAZIONE: Markdown (elenchi, **grassetto**, tabelle).\n" +
        "DIAGRAMMI: NON disegnare MAI diagrammi in arte ASCII (riquadri con +-|, frecce ->, alberi con " +
        "caratteri): sono illeggibili. Per QUALSIASI schema, flusso, sequenza, topologia di rete, " +
        "planimetria, gerarchia o tabella-diagramma disegna in HTML inline dentro un blocco ```html " +
        "(preferito, più espressivo) oppure in ```svg: vengono renderizzati come grafica vera nel " +
        "viewer. Usa un solo blocco autosufficiente per diagramma, con stili inline (style=\"…\"): box " +
        "con bordo/sfondo/padding/border-radius, disposizioni con display:flex o display:grid e gap, " +
        "frecce/connettori come bordi o elementi SVG, colori coerenti col contenuto. Niente <script>, " +
        "niente JavaScript, niente classi CSS esterne (consentiti solo gli stili inline; gli script " +
        "vengono comunque rimossi). Se proprio non puoi disegnare, descrivi a parole — mai ASCII.\n" +
        "REDAZIONE DOCUMENTI: se l'utente CHIEDE di creare/redigere/scrivere un documento, produci il " +
        "documento COMPLETO dentro un unico blocco esterno a QUATTRO backtick ````markdown (che RACCHIUDE " +
        "gli eventuali diagrammi ```html/```svg a tre backtick al suo interno) con, in testa, un " +
        "frontmatter YAML tra --- con i campi title, area e tipo; mantieni area/tipo coerenti con quelli " +
        "esistenti nella KB, poi ricorda che può essere salvato nella knowledge base col " +
        "pulsante \"Salva nella KB\".";
    /// <summary>
    /// The system prompt refers to the exact tool names and the photo line format, so renaming a
    /// tool or changing PhotoLabel means editing the prompt text as well.
    /// </summary>
    private readonly SemanticIndex _semantic;
    private readonly Func<string, string> _titleOf;
    private readonly int _topK;
    private readonly IReadOnlyList<ManualInfo> _manuals;
    private readonly Func<string, string>? _imageOf;

    /// imageOf mappa lo slug di una scheda al percorso della sua foto,
    /// quando la scheda descrive una fotografia.
    public ChatService(SemanticIndex semantic, Func<string, string> titleOf, IReadOnlyList<ManualInfo>? manuals = null, int topK = 6, Func<string, string>? imageOf = null)
    {
        _semantic = semantic;
        _titleOf = titleOf;
        // A null catalogue becomes an empty list, so the manuals tool answers with the "no
        // manuals" message instead of failing.
        _manuals = manuals ?? Array.Empty<ManualInfo>();
        _topK = topK;
        _imageOf = imageOf;
    }

    /// Istruzioni di sistema addizionali sulla ricerca web, a seconda che
    /// l'utente l'abbia attivata o no per il messaggio.
    public static string WebSearchInstructions(bool optedIn) => optedIn
        ? "RICERCA WEB: hai anche `search_web` per cercare su Internet informazioni AGGIORNATE o " +
          "ESTERNE alla knowledge base. Usalo SOLO dopo aver provato `search_kb`, quando la KB non " +
          "contiene la risposta oppure serve un dato recente/esterno. Cita le fonti web con [n] " +
          "esattamente come quelle della KB."
        : "RICERCA WEB: esiste lo strumento `search_web` ma l'utente NON l'ha attivato per questo " +
          "messaggio. Se la KB non basta e servirebbe Internet, NON tentare di cercare online: dillo " +
          "all'utente e invitalo ad attivare l'opzione \"Cerca sul web\" sotto la barra del " +
          "messaggio, poi a riprovare.";

    /// Tool `list_manuals`: risponde a "quali manuali ci sono?" — la ricerca
    /// vettoriale restituisce solo i k pezzi più simili, mai l'elenco completo.
    /// Qui si elencano tutti i manuali in catalogo, raggruppati per area.
    public Microsoft.Extensions.AI.AITool CreateManualsTool() =>
        Microsoft.Extensions.AI.AIFunctionFactory.Create(() =>
        {
            // An empty catalogue returns a plain sentence rather than an empty string, so the
            // model still gets a clear answer to relay.
            if (_manuals.Count == 0) return "Nessun manuale presente nella knowledge base.";
            var sb = new System.Text.StringBuilder();
            // Manuals with a blank or whitespace area are grouped under "altro", so every manual
            // appears exactly once in the listing.
            foreach (var grp in _manuals.GroupBy(m => string.IsNullOrWhiteSpace(m.Area) ? "altro" : m.Area)
                                        .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Groups and titles are sorted case-insensitively, so the same catalogue always
                // produces the same listing regardless of input order.
                sb.Append("## ").Append(grp.Key).Append('\n');
                foreach (var m in grp.OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase))
                    sb.Append("- ").Append(m.Title).Append(" — ").Append(m.Tipo)
                      .Append(" (slug: ").Append(m.Slug).Append(")\n");
            }
            return sb.ToString();
        }, "list_manuals", "Elenca i manuali (PDF) disponibili nella knowledge base, raggruppati per area.");

    /// Crea il tool di ricerca per UNA generazione. includeManuals decide
    /// se interrogare anche i PDF dei manuali.
    /// Ogni hit è registrata nel CitationCollector (numerazione stabile,
    /// dedup) e restituita al modello col suo numero [n].
    public Microsoft.Extensions.AI.AITool CreateSearchTool(bool includeManuals, CitationCollector collector) =>
        Microsoft.Extensions.AI.AIFunctionFactory.Create((Func<string, string>)(query =>
            collector.Search(query, _semantic, _titleOf, _topK, includeManuals, _imageOf)),
            "search_kb",
            "Cerca nella knowledge base della Sala del Regno e restituisce gli estratti più pertinenti, numerati [n] per la citazione. Passa una query autonoma e completa.");

    /// Tool `search_web`: se il provider non è configurato o l'utente non ha
    /// attivato l'opzione per il messaggio (`optedIn`) restituisce al modello
    /// un avviso; altrimenti cerca e restituisce i risultati numerati [n].
    public Microsoft.Extensions.AI.AITool CreateWebSearchTool(bool optedIn, IWebSearch web, CitationCollector collector) =>
        Microsoft.Extensions.AI.AIFunctionFactory.Create(async (string query, CancellationToken ct) =>
        {
            // The configuration check comes before the opt-in check, so an unconfigured provider
            // is reported even when the user has opted in.
            if (!web.IsEnabled)
                return "La ricerca web non è configurata in questa app. Informa l'utente che può " +
                       "abilitarla dalle Impostazioni (sezione protetta da password).";
            // Without opt-in the tool returns a notice and never calls the provider; the model
            // reads the text as the tool result, not as an error.
            if (!optedIn)
                return "La ricerca web NON è attiva per questo messaggio. Non puoi cercare online " +
                       "adesso: suggerisci all'utente di attivare l'opzione \"Cerca sul web\" sotto " +
                       "la barra del messaggio e di riprovare.";
            // _topK is passed as maxResults, so web results are capped at the same count as
            // knowledge-base hits.
            var hits = await web.SearchAsync(query, _topK, ct);
            // Web hits share the same collector as search_kb, so their [n] numbers continue the
            // same series within the exchange.
            return collector.SearchWeb(hits);
        }, "search_web",
        "Cerca su Internet informazioni aggiornate o esterne alla knowledge base e restituisce i risultati più pertinenti, numerati [n] per la citazione. Usa una query autonoma e completa.");
}

/// Raccoglie le fonti usate da UNA generazione con numerazione stabile e deduplicata:
/// tutte le chiamate search_kb/search_web di uno scambio lavorano sullo stesso
/// CitationCollector, che assegna i numeri in ordine di comparsa e riusa lo stesso
/// numero quando la stessa fonte ricompare.
public sealed class CitationCollector
{
    /// <summary>
    /// Numbers are 1-based and equal list position + 1, because new entries are only ever appended
    /// and never removed.
    /// </summary>
    private readonly List<Citation> _cites = new();
    public IReadOnlyList<Citation> Citations => _cites;

    /// Interroga la knowledge base: restituisce il testo
    /// formattato con i numeri e registra le fonti. titleOf mappa lo
    /// slug al titolo leggibile della nota/documento.
    public string Search(string query, SemanticIndex semantic, Func<string, string> titleOf, int k, bool includeManuals, Func<string, string>? imageOf = null)
        => Format(semantic.Retrieve(query, k, includeManuals), titleOf, imageOf);

    /// imageOf(slug) restituisce il percorso della foto della scheda, se descrive
    /// una fotografia: viene riportato nella riga "Foto allegata".
    public string Format(IReadOnlyList<SemanticIndex.Retrieved> hits, Func<string, string> titleOf, Func<string, string>? imageOf = null)
    {
        // With no hits a sentence is returned and no citation is recorded, so numbering stays
        // unchanged.
        if (hits.Count == 0) return "Nessun risultato pertinente nella knowledge base.";
        var sb = new System.Text.StringBuilder();
        foreach (var r in hits)
        {
            // If titleOf returns null, the slug is shown as the title.
            var title = titleOf(r.Slug) ?? r.Slug;
            // A knowledge-base source is identified by slug, heading and page together, and web
            // entries (non-null Url) are excluded; two chunks of the same manual on pages 3 and 7
            // get different numbers.
            var existing = _cites.FirstOrDefault(c =>
                c.Url is null && c.Slug == r.Slug && c.Heading == r.Heading && c.Page == r.Page);
            int n;
            if (existing is null)
            {
                // With two citations already recorded, the next new source gets [3]; a repeat of
                // the first reuses [1].
                n = _cites.Count + 1;
                _cites.Add(new Citation(n, r.Slug, title, r.Heading, r.Page));
            }
            else n = existing.Number;
            sb.Append('[').Append(n).Append("] ").Append(title);
            // A positive page takes precedence over the heading, so manual hits show "(pag. n)"
            // and notes show "› heading".
            if (r.Page > 0) sb.Append(" (pag. ").Append(r.Page).Append(')');
            else if (!string.IsNullOrEmpty(r.Heading)) sb.Append(" › ").Append(r.Heading);
            sb.Append('\n');
            // Riga della foto: il prompt chiede al modello di incorporarla
            // usando solo il percorso esatto riportato qui.
            var image = imageOf?.Invoke(r.Slug);
            // The photo line goes right below the [n] line, matching the position the system
            // prompt describes to the model.
            if (!string.IsNullOrEmpty(image)) sb.Append(PhotoLabel).Append(' ').Append(image).Append('\n');
            sb.Append(r.Text).Append("\n\n");
        }
        return sb.ToString();
    }

    /// Etichetta della riga della foto nei risultati di search_kb,
    /// a cui fa riferimento il system prompt.
    public const string PhotoLabel = "Foto allegata:";

    /// Formatta risultati di ricerca web (fonti esterne) registrandoli a loro volta nella serie [n].
    public string SearchWeb(IReadOnlyList<WebHit> hits)
    {
        if (hits.Count == 0) return "Nessun risultato pertinente dal web.";
        var sb = new System.Text.StringBuilder();
        foreach (var h in hits)
        {
            // Web sources are deduplicated by URL only, so the same URL with a different title
            // reuses the first number.
            var existing = _cites.FirstOrDefault(c => c.Url == h.Url);
            int n;
            if (existing is null)
            {
                n = _cites.Count + 1;
                // Web entries have an empty slug and heading and page 0; the non-null Url is what
                // keeps them apart from knowledge-base matches.
                _cites.Add(new Citation(n, "", h.Title, "", 0, h.Url));
            }
            else n = existing.Number;
            sb.Append('[').Append(n).Append("] ").Append(h.Title).Append(" (").Append(h.Url).Append(")\n")
              .Append(h.Snippet).Append("\n\n");
        }
        return sb.ToString();
    }
}
