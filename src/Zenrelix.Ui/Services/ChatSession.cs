using System.Net;
using System.Text;
using System.Text.Json;
using Zenrelix.Engine.Ai;
using Zenrelix.Ui.Abstractions;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.AI;

namespace Zenrelix.Ui.Services;

/// <summary>
/// Sessione della chat: elenco delle conversazioni, trascrizione della conversazione corrente e
/// invio delle domande al modello con gli strumenti di ricerca nella knowledge base.
/// </summary>
public sealed class ChatSession
{
    private readonly IChatBackend _backend;
    private readonly ILlmFactory _llm;
    private readonly IChatStore _store;
    private readonly IChatTelemetry _telemetry;
    private readonly IChatDevice _deviceProvider;
    private readonly IWebSearch _web;
    private readonly KbImageIndex _images;
    private readonly IKbFileUrlProvider _urls;

    private readonly List<ChatMessage> _turns = new();   // cronologia API (user/assistant testuali)
    private CancellationTokenSource? _cts;
    private string? _convId;
    private string? _deviceId;
    private bool _loaded;

    public ChatSession(IChatBackend backend, ILlmFactory llm, IChatStore store,
        IChatTelemetry telemetry, IChatDevice deviceProvider, IWebSearch web, KbImageIndex images,
        IKbFileUrlProvider urls)
    {
        _backend = backend;
        _llm = llm;
        _store = store;
        _telemetry = telemetry;
        _deviceProvider = deviceProvider;
        _web = web;
        _images = images;
        _urls = urls;
    }

    public List<ConvItem> Conversations { get; } = new();
    public List<ChatTurn> Transcript { get; } = new();   // vista renderizzabile della conversazione corrente
    public string? CurrentConvId => _convId;
    public bool IsBusy { get; private set; }
    public bool HasApiKey => _llm.IsConfigured;
    public bool ChatAvailable => _backend.ChatAvailable;
    public bool SupportsImages => _llm.SupportsImages;
    public bool WebSearchAvailable => _web.IsEnabled;
    public string WebSearchProviderLabel => _web.ProviderLabel;

    public event Action? Changed;

    public async Task EnsureLoadedAsync()
    {
        if (_loaded) return;
        _loaded = true;
        await _images.EnsureLoadedAsync();
        _deviceId = await _deviceProvider.GetDeviceIdAsync();
        Conversations.Clear();
        foreach (var h in _store.List(_deviceId))
            Conversations.Add(new ConvItem(h));
        Notify();
    }

    private void Notify() => Changed?.Invoke();

    public void NewChat()
    {
        _convId = null;
        _turns.Clear();
        Transcript.Clear();
        Notify();
    }

    public void Select(string convId)
    {
        // Reselecting the open conversation is a no-op, so the transcript and history are not
        // rebuilt from the store.
        if (_convId == convId) return;
        _convId = convId;
        _turns.Clear();
        Transcript.Clear();
        foreach (var stored in _store.LoadMessages(convId))
        {
            // Any stored role other than "user" is treated as an assistant turn.
            var role = stored.Role == "user" ? ChatRole.User : ChatRole.Assistant;
            _turns.Add(new ChatMessage(role, stored.Content));
            var turn = new ChatTurn { Role = role, RawMarkdown = stored.Content };
            if (role == ChatRole.User)
                turn.Html = (MarkupString)WebUtility.HtmlEncode(stored.Content);
            else
            {
                // Citations are parsed before rendering so that [n] markers in the stored answer
                // resolve to the same sources shown when it was first produced.
                turn.Citations = ParseCitations(stored.CitationsJson);
                turn.Html = RenderAnswer(stored.Content, turn.Citations);
            }
            Transcript.Add(turn);
        }
        // Same window as after a send: only the last 8 messages (4 exchanges) go back to the
        // model, while the transcript keeps the whole conversation.
        const int MaxTurns = 8;
        if (_turns.Count > MaxTurns) _turns.RemoveRange(0, _turns.Count - MaxTurns);
        Notify();
    }

    public void Delete(string convId)
    {
        _store.Delete(convId);
        Conversations.RemoveAll(c => c.Id == convId);
        // Deleting the open conversation resets to an empty chat; NewChat already notifies, so
        // only the other branch notifies here.
        if (_convId == convId)
            NewChat();
        else
            Notify();
    }

    public async Task SendAsync(string question, bool includeManuals, bool webSearch,
        IReadOnlyList<ChatImage>? images = null)
    {
        question = question.Trim();
        var chat = _backend.Chat;
        // An empty question, a send while another is running, or no chat backend is silently
        // ignored; IsBusy is the only guard against concurrent sends.
        if (question.Length == 0 || IsBusy || chat is null) return;

        // Without a configured model nothing is stored or sent; the notify lets the UI refresh and
        // show the missing key.
        if (!_llm.IsConfigured)
        {
            Notify();
            return;
        }

        // The conversation is created lazily on the first question, which also becomes its title;
        // _deviceId is set by EnsureLoadedAsync, which must run before sending.
        if (_convId is null)
        {
            var conv = _store.Create(_deviceId!, question);
            _convId = conv.Id;
            Conversations.Insert(0, new ConvItem(conv));
        }

        // The user message is persisted before the model call, so it stays saved even if the call
        // fails.
        _store.AppendMessage(_convId, "user", question);
        // Busy only once the store calls above went through: if they throw, later sends still run.
        IsBusy = true;
        // The turn keeps its conversation, since NewChat or Select while it streams change _convId.
        var convId = _convId;
        Transcript.Add(new ChatTurn { Role = ChatRole.User, RawMarkdown = question,
            Html = (MarkupString)WebUtility.HtmlEncode(question), AttachedImages = images ?? Array.Empty<ChatImage>() });
        // Placeholder assistant turn shown immediately; Thinking stays true until the first text
        // chunk arrives.
        var asst = new ChatTurn { Role = ChatRole.Assistant, Streaming = true, Thinking = true };
        Transcript.Add(asst);
        Notify();

        try
        {
            var llm = _llm.Create();
            var collector = new CitationCollector();
            var searchTool = chat.CreateSearchTool(includeManuals, collector);
            var manualsTool = chat.CreateManualsTool();
            var tools = new List<AITool> { searchTool, manualsTool };
            string instructions =
                "Sei un tecnico esperto a supporto di una Sala del Regno: impianti audio-video, antintrusione, "
                + "videosorveglianza, climatizzazione, rete e relativi manuali. Aiuti il personale a capire gli "
                + "impianti, a eseguire procedure e a redigere documentazione. Rispondi in italiano, in modo "
                + "concreto e pratico.\n"
                + "STRUMENTI: hai `list_manuals` per elencare i manuali (PDF) disponibili — usalo quando "
                + "l'utente chiede QUALI manuali ci sono o se esiste il manuale di un apparato. Hai `search_kb` "
                + "per cercare CONTENUTI nella knowledge base. USA search_kb ogni volta che la domanda riguarda "
                + "impianti, manuali, procedure o configurazioni della Sala — anche per i follow-up: riformula "
                + "la query in forma autonoma usando il contesto della conversazione (es. risolvi 'e per "
                + "l'altro impianto?' nel nome dell'impianto di cui si stava parlando). Puoi chiamarlo più "
                + "volte se servono aspetti diversi. Rispondi USANDO le informazioni restituite dal tool; se "
                + "non restituisce nulla di pertinente, dillo chiaramente senza inventare. Per chiacchiere "
                + "generiche puoi rispondere senza tool.\n"
                + "CITAZIONI: cita SEMPRE con [n] ogni affermazione che deriva dalla KB, subito dopo "
                + "l'affermazione, usando i numeri [n] restituiti da `search_kb` — così l'utente può aprire "
                + "la fonte esatta (la nota alla sezione, il manuale alla pagina). Non raggruppare le "
                + "citazioni alla fine.\n"
                + "FOTO: alcune schede della knowledge base descrivono una fotografia. Quando `search_kb` "
                + "restituisce una scheda del genere, subito sotto la riga [n] compare la riga "
                + "`Foto allegata: <percorso>`. Se quella foto documenta ciò che stai affermando, "
                + "INCORPORALA scrivendo ![[<percorso>]] — oppure ![[<percorso>|didascalia]] per darle una "
                + "didascalia — su una riga a sé, subito dopo l'affermazione che la foto documenta, IN "
                + "AGGIUNTA alla citazione [n] (non al suo posto). Usa SOLO i percorsi esatti restituiti da "
                + "`search_kb`: un percorso che non esiste nella knowledge base NON viene mostrato (resta "
                + "testo grezzo nella risposta), quindi non inventare mai nomi di file e non modificare il "
                + "percorso ricevuto. Non incorporare la stessa foto più di una volta nella stessa risposta "
                + "e non incorporarne quando la domanda non riguarda ciò che mostrano.\n"
                + "FORMATTAZIONE: Markdown (elenchi, **grassetto**, tabelle).\n"
                + "DIAGRAMMI: NON disegnare MAI diagrammi in arte ASCII (riquadri con +-|, frecce ->, alberi "
                + "con caratteri): sono illeggibili. Per QUALSIASI schema, flusso, sequenza, topologia di rete, "
                + "planimetria, gerarchia o tabella-diagramma disegna in HTML inline dentro un blocco ```html "
                + "(preferito, più espressivo) oppure in ```svg: vengono renderizzati come grafica vera nel "
                + "viewer. Usa un solo blocco autosufficiente per diagramma, con stili inline (style=\"…\"): "
                + "box con bordo/sfondo/padding/border-radius, disposizioni con display:flex o display:grid e "
                + "gap, frecce/connettori come bordi o elementi SVG, colori coerenti col contenuto. Niente "
                + "<script>, niente JavaScript, niente classi CSS esterne (consentiti solo gli stili inline; "
                + "gli script vengono comunque rimossi). Se proprio non puoi disegnare, descrivi a parole — "
                + "mai ASCII.\n"
                + "REDAZIONE DOCUMENTI: se l'utente CHIEDE di creare/redigere/scrivere un documento, produci il "
                + "documento COMPLETO dentro un unico blocco esterno a QUATTRO backtick ````markdown (che "
                + "RACCHIUDE gli eventuali diagrammi ```html/```svg a tre backtick al suo interno) con, in "
                + "testa, un frontmatter YAML tra --- con i campi title, area e tipo; mantieni area/tipo "
                + "coerenti con quelli esistenti nella KB, poi ricorda che può essere salvato nella knowledge base col pulsante \"Salva nella KB\".";
            // The web tool and its extra instructions are added only when web search is enabled;
            // the webSearch flag is passed through to both.
            if (_web.IsEnabled)
            {
                var webTool = chat.CreateWebSearchTool(webSearch, _web, collector);
                tools.Add(webTool);
                instructions += "\n" + ChatService.WebSearchInstructions(webSearch);
            }
            var messages = new List<ChatMessage> { new(ChatRole.System, instructions) };
            // The system prompt goes first, then the trimmed history, then the new question with
            // any images; the current question is not yet in _turns.
            messages.AddRange(_turns);
            messages.Add(BuildUserMessage(question, images));

            var options = new ChatOptions
            {
                ModelId = _llm.Model,
                MaxOutputTokens = _llm.MaxOutputTokens,
                Tools = tools
            };

            _cts = new CancellationTokenSource();
            var sb = new StringBuilder();
            var updates = new List<ChatResponseUpdate>();
            // MinValue makes the first update render straight away.
            var last = DateTime.MinValue;
            bool cancelled = false;
            try
            {
                await foreach (var u in llm.GetStreamingResponseAsync(messages, options, _cts.Token))
                {
                    updates.Add(u);
                    if (!string.IsNullOrEmpty(u.Text))
                    {
                        // Tool-call and tool-result updates carry no text, so only assistant prose
                        // builds the answer.
                        sb.Append(u.Text);   // solo testo dell'assistente, escluse call/result dei tool
                        asst.Thinking = false;
                        asst.RawMarkdown = sb.ToString();
                    }
                    // mantiene aggiornata la lista delle fonti durante lo streaming
                    if (asst.Citations.Count != collector.Citations.Count)
                        asst.Citations = collector.Citations.ToList();
                    // Rendering is throttled to about once every 55 ms; intermediate updates
                    // inside that window are shown at the next render or at the end.
                    if ((DateTime.UtcNow - last).TotalMilliseconds > 55)
                    {
                        asst.Html = RenderAnswer(asst.RawMarkdown, asst.Citations);
                        last = DateTime.UtcNow;
                        Notify();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation keeps the partial text; the final render and save happen after the
                // catch.
                cancelled = true;   // niente await dentro il catch
            }

            // Citations are re-read after streaming because tool calls can add sources after the
            // last throttled render.
            asst.Citations = collector.Citations.ToList();
            string answer = sb.ToString();
            // A stopped answer still gets saved, with "_(interrotto)_" appended; an empty one
            // becomes just that marker.
            if (cancelled)
                answer = (answer.Length == 0 ? "" : answer + "\n\n") + "_(interrotto)_";
            asst.RawMarkdown = answer;
            asst.Html = RenderAnswer(answer, asst.Citations);
            asst.Streaming = false;
            asst.Thinking = false;
            // Only these fields are persisted, and Select later reads them back through
            // ParseCitations.
            var citJson = JsonSerializer.Serialize(
                asst.Citations.Select(c => new { c.Number, c.Slug, c.Title, c.Heading, c.Page, c.Url }));
            _store.AppendMessage(convId, "assistant", answer, citJson);

            // History is updated only after a successful or stopped response; an exception leaves
            // _turns unchanged, though the user message is already stored. After NewChat or Select
            // _turns holds another conversation, which this turn leaves alone.
            if (_convId == convId)
            {
                _turns.Add(new ChatMessage(ChatRole.User, question));
                _turns.Add(new ChatMessage(ChatRole.Assistant, answer));
                // Example: after a fifth exchange _turns has 10 messages and the first 2 are dropped.
                const int MaxTurns = 8;   // 4 scambi: memoria per i follow-up, controllo token
                if (_turns.Count > MaxTurns) _turns.RemoveRange(0, _turns.Count - MaxTurns);

                MoveCurrentTop();
            }

            // Token consumati: aggreghiamo gli update raccolti e leggiamo l'uso finale.
            var usage = updates.ToChatResponse().Usage;
            _telemetry.Record(_llm.ProviderName, _llm.Model,
                (int)(usage?.InputTokenCount ?? 0), (int)(usage?.OutputTokenCount ?? 0), convId);
        }
        catch (Exception ex)
        {
            // Any failure replaces the assistant bubble with the encoded error message; nothing is
            // saved as the assistant's reply.
            asst.Streaming = false;
            asst.Thinking = false;
            asst.Html = (MarkupString)("<span class='chat-error'>⚠️ " + WebUtility.HtmlEncode(ex.Message) + "</span>");
        }
        finally
        {
            // Runs on every path, so IsBusy is always cleared and Stop after completion has
            // nothing to cancel.
            _cts?.Dispose();
            _cts = null;
            IsBusy = false;
            Notify();
        }
    }

    /// <summary>
    /// Works only while a send is streaming; otherwise _cts is null and this does nothing.
    /// </summary>
    public void Stop() => _cts?.Cancel();

    private void MoveCurrentTop()
    {
        // Bumps the current conversation's timestamp and moves it to the top of the list, keeping
        // the most recently used first.
        var idx = Conversations.FindIndex(c => c.Id == _convId);
        if (idx < 0) return;
        Conversations[idx].UpdatedUtc = DateTime.UtcNow;
        if (idx > 0)
        {
            var item = Conversations[idx];
            Conversations.RemoveAt(idx);
            Conversations.Insert(0, item);
        }
    }

    private static ChatMessage BuildUserMessage(string text, IReadOnlyList<ChatImage>? images)
    {
        // Without images a plain text message is sent; with images the text comes first, followed
        // by one binary part per image decoded from Base64.
        if (images is null || images.Count == 0)
            return new ChatMessage(ChatRole.User, text);
        var parts = new List<AIContent> { new TextContent(text) };
        foreach (var img in images)
            parts.Add(new DataContent(Convert.FromBase64String(img.Base64), img.MediaType));
        return new ChatMessage(ChatRole.User, parts);
    }

    private MarkupString RenderAnswer(string md, IReadOnlyList<Citation>? cites)
        => (MarkupString)ChatMarkdown.AnswerToHtml(md, cites, _images, _urls.ToFileUrl);

    private static IReadOnlyList<Citation> ParseCitations(string? json) => ChatMarkdown.ParseCitations(json);
}

/// <summary>
/// Chiave CSS, icona ed etichetta di un tipo-documento nella griglia Knowledge Base.
/// </summary>
public readonly record struct DocVisual(string Key, string Icon, string Label);

/// <summary>
/// Un tipo-documento presente nelle carte di una KB area, con la sua icona/etichetta e il
/// conteggio — l'unità che la griglia Knowledge Base renderizza come chip.
/// </summary>
public sealed record DocTypeChip(string Key, string Icon, string Label, int Count);

/// <summary>
/// Stile (icona + etichetta) di uno slug di tipo-documento nella griglia Knowledge Base.
/// Funzione pura: riconduce i tipi più comuni (indice, tavole/disegni, scheda, manuale…) ad
/// un'icona ed un'etichetta italiana; un tipo non riconosciuto ricade sulla voce neutra "altro"
/// col label capitalizzato. Vedi <see cref="Key"/> per la chiave CSS del chip.
/// </summary>
public static class DocTypeVisual
{
    /// <param name="isManual">
    /// True quando la carta è un manuale: un tipo vuoto o non riconosciuto rende "Manuale";
    /// False rende "Nota" per un tipo vuoto e la voce "altro" per un tipo non riconosciuto.
    /// </param>
    /// <param name="isImage">
    /// True quando la carta è una fotografia: rende sempre la voce "Foto", qualunque sia il tipo.
    /// </param>
    public static DocVisual For(bool isManual, string? tipo, bool isImage = false)
    {
        // A photo is always shown as "Foto", whatever its tipo.
        if (isImage)
            return new DocVisual("foto", "▣", "Foto");
        // Matching is case-insensitive on the trimmed text, by substring: for example "Schema
        // elettrico" contains "schema" and maps to Tavola.
        var lower = (tipo ?? "").Trim().ToLowerInvariant();
        if (lower.Length == 0)
            return isManual
                ? new DocVisual("manuale", "📘", "Manuale")
                : new DocVisual("nota", "▪", "Nota");

        // The order of these checks decides ties: a tipo containing several keywords takes the
        // first match.
        if (Has(lower, "indice")) return new DocVisual("indice", "📇", "Indice");
        // Disegni/tavole/schemi/planimetrie/layout confluiscono in una sola voce ("Tavola").
        if (Has(lower, "tavola", "tavole", "disegno", "schema", "schemi", "planimetria", "layout"))
            return new DocVisual("tavola", "📐", "Tavola");
        if (Has(lower, "scheda")) return new DocVisual("scheda", "🗂", "Scheda");
        // La voce Manuale viene dopo Tavola e Scheda: un tipo che contiene anche una di quelle
        // parole ricade lì.
        if (Has(lower, "manuale", "installa", "utente", "guida")) return new DocVisual("manuale", "📘", "Manuale");
        if (Has(lower, "overview", "panoramica")) return new DocVisual("overview", "🗺", "Overview");
        if (Has(lower, "roadmap")) return new DocVisual("roadmap", "🧭", "Roadmap");
        if (Has(lower, "memo")) return new DocVisual("memo", "📝", "Memo");
        if (Has(lower, "handoff")) return new DocVisual("handoff", "🤝", "Handoff");
        if (Has(lower, "home")) return new DocVisual("home", "🏠", "Home");

        // An unknown tipo on a note keeps its own text with the first letter capitalized, under
        // the shared "altro" key.
        if (!isManual)
        {
            var trimmed = (tipo ?? "").Trim();
            return new DocVisual("altro", "✦", Capitalize(trimmed));
        }
        return new DocVisual("manuale", "📘", "Manuale");
    }

    private static bool Has(string haystack, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (haystack.Contains(key, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Convenienza su una carta di indice della knowledge base.
    /// </summary>
    public static DocVisual For(KbDocCard c) => For(c.IsManual, c.Tipo, c.IsImage);

    /// <summary>
    /// Chiave CSS stabile del tipo-documento di una carta.
    /// </summary>
    public static string Key(KbDocCard c) => For(c).Key;

    /// <summary>
    /// Raggruppa per tipo-documento le carte di una KB area, ordinando la lista risultante per
    /// conteggio decrescente e poi per etichetta (case-insensitive). I tipi non riconosciuti
    /// confluiscono in un'unica chip "Altro".
    /// </summary>
    public static IReadOnlyList<DocTypeChip> Chips(IEnumerable<KbDocCard> docs)
        => docs
            .Select(For)
            .GroupBy(v => v.Key)
            .Select(g =>
            {
                // Groups are keyed by Key, so every "altro" entry shares one chip with a fixed
                // "Altro" label; for the other keys the label comes from the first card.
                var v = g.First();
                var label = v.Key == "altro" ? "Altro" : v.Label;
                return new DocTypeChip(v.Key, v.Icon, label, g.Count());
            })
            .OrderByDescending(c => c.Count)
            .ThenBy(c => c.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static string Capitalize(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
}
