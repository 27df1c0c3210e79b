/*
 * Runs an AI-assisted authoring chat in which the model rewrites one note draft held in Draft.
 * Every way of starting a session calls Reset first. StartFromChatAsync asks the model for a
 * proposal, parses it, looks for similar notes and then hands off to StartFromDraftAsync.
 * SendAsync streams a single turn: the write_document callback overwrites Draft, and the body is
 * rendered with every block that is missing from the pre-turn baseline wrapped in a highlight div.
 * _cts and IsBusy tie a running turn to the session that started it, so Reset can cancel the turn
 * without it touching the new session's state.
 */
using Zenrelix.Engine.Ai;
using Zenrelix.Ui.Abstractions;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.AI;
using System.Net;
using System.Text;

namespace Zenrelix.Ui.Services;

/// <summary>
/// Chat di redazione (modalità Scrivi con AI). Il modello redige UN solo
/// documento <b>via tool</b> (<c>write_document</c>): riceve il documento
/// corrente nel contesto e ogni richiesta produce il documento completo e
/// aggiornato, mostrato con le evidenziazioni di ciò che è cambiato.
/// <c>search_kb</c> e <c>list_manuals</c> servono a fondare il documento
/// sulla knowledge base e a scovare le note correlate.
/// </summary>
public sealed class AuthoringSession : IAuthoringSession
{
    private readonly IChatBackend _backend;
    private readonly ILlmFactory _llm;
    private readonly IKbBackend _kb;
    private readonly INoteDraftService _drafts;
    /// <summary>
    /// Earlier instruction/summary pairs that are replayed into each request; SendAsync trims this
    /// list to the last eight messages.
    /// </summary>
    private readonly List<ChatMessage> _turns = new();
    private readonly MarkdownPipeline _md = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
    /// <summary>
    /// Token source of the turn in progress. SendAsync compares it by reference with its own local
    /// copy to tell whether Reset has since started a new session.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set by the start methods that load content and by ArmKeep; TryConsumeArmed reports it and
    /// clears it, so it is true once per arming.
    /// </summary>
    private bool _armed;
    /// <summary>
    /// Body snapshot taken when a turn begins; RenderDraftAsync highlights every block of the new
    /// body that is absent from this text.
    /// </summary>
    private string _baselineBody = "";

    public AuthoredDraftState Draft { get; } = new();
    public List<ChatTurn> Transcript { get; } = new();

    /// <summary>Rotta da cui si è entrati (memorizzata dalla pagina).</summary>
    public string? ReturnRoute { get; set; }

    public bool IsBusy { get; private set; }
    /// <summary>
    /// Authoring is available only when the chat backend exposes its authoring tool set.
    /// </summary>
    public bool Available => _backend.Authoring is not null;
    public bool HasApiKey => _llm.IsConfigured;
    public bool CanSave => _drafts.CanSave;
    public bool SupportsImages => _llm.SupportsImages;

    /// <summary>Note simili trovate nella knowledge base per la bozza di partenza.</summary>
    public IReadOnlyList<KbSearchHit> DuplicateHits { get; private set; } = [];

    public event Action? Changed;

    public AuthoringSession(IChatBackend backend, ILlmFactory llm, IKbBackend kb, INoteDraftService drafts)
    {
        _backend = backend;
        _llm = llm;
        _kb = kb;
        _drafts = drafts;
    }

    private void Notify() => Changed?.Invoke();

    // --- Avvio -------------------------------------------------------

    public void StartBlank()
    {
        // Reset cancels any running turn and clears the draft before the greeting is added.
        Reset();
        Transcript.Add(Greeting(
            "Descrivimi la nota che vuoi creare — argomento, contenuti, eventuale area. La scrivo io qui a fianco."));
        Notify();
    }

    public async Task StartFromExistingAsync(NoteSource src)
    {
        Reset();
        Draft.Title = src.Title;
        Draft.Area = src.Area;
        Draft.Tipo = src.Tipo;
        Draft.Body = src.Body;
        Draft.ExistingSlug = src.Slug;
        Draft.ExistingIsLocal = src.IsLocal;
        // Renders without highlights, because the baseline is empty at this point.
        await RenderPlainAsync();

        // Only notes that are not local get the remark that saving will create a local copy.
        string nota = src.IsLocal
            ? ""
            : " È una nota di un pacchetto: al salvataggio ne creo una copia locale modificabile.";
        Transcript.Add(Greeting(
            $"Ho aperto «{src.Title}» in redazione. Dimmi cosa vuoi modificare.{nota}"));
        _armed = true;
        Notify();
    }

    /// <summary>Avvia la redazione da una bozza già pronta.</summary>
    public async Task StartFromDraftAsync(AuthoredDraft draft, string? seedMessage, IReadOnlyList<KbSearchHit>? duplicates)
    {
        Reset();
        Draft.Title = draft.Title;
        Draft.Area = draft.Area;
        Draft.Tipo = draft.Tipo;
        Draft.Body = draft.Body;
        // Marked dirty because this content has never been saved as a note.
        Draft.Dirty = true;
        DuplicateHits = duplicates ?? [];
        await RenderPlainAsync();

        Transcript.Add(Greeting(seedMessage ?? "Ho preparato una prima bozza. Dimmi come affinarla."));
        _armed = true;
        Notify();
    }

    /// <summary>
    /// Bozza preparata dal modello a partire dalla conversazione della chat,
    /// con la ricerca di eventuali note simili già presenti.
    /// </summary>
    public async Task StartFromChatAsync(IEnumerable<(bool User, string Text)> transcript)
    {
        var authoring = _backend.Authoring;
        // With no authoring tools or no configured model, the method falls back to an empty
        // session instead of failing.
        if (authoring is null || !_llm.IsConfigured)
        {
            StartBlank();
            return;
        }

        IsBusy = true;
        Notify();
        string raw;
        try
        {
            var client = _llm.Create();
            var sink = new CitationCollector();
            var searchTool = authoring.CreateSearchTool(includeManuals: false, sink);
            var messages = authoring.BuildProposalMessages(transcript).ToList();
            var options = new ChatOptions
            {
                ModelId = _llm.Model,
                MaxOutputTokens = _llm.MaxOutputTokens,
                Tools = new List<AITool> { searchTool },
            };
            // One non-streaming request; a null reply text becomes an empty string.
            raw = (await client.GetResponseAsync(messages, options)).Text ?? "";
        }
        catch
        {
            // Any failure of the request falls back to a blank session. The finally block still
            // runs after this return.
            IsBusy = false;
            StartBlank();
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Preferisce il formato a sezioni; se il modello rispondesse in un
        // altro modo, il testo viene messo tal quale nel corpo.
        var parsed = _drafts.Detect(raw);
        // When Detect finds no sectioned draft, the whole trimmed reply becomes the body, and
        // title, area and tipo stay empty.
        var draft = parsed is null
            ? new AuthoredDraft("", "", "", raw.Trim())
            : new AuthoredDraft(parsed.Title, parsed.Area, parsed.Tipo, parsed.Body);

        IReadOnlyList<KbSearchHit> dups = [];
        // The probe is the title plus the body's first heading. For example, title "Pulizia
        // proiettore" and heading "## Procedura" give "Pulizia proiettore Procedura". If both are
        // empty, the probe is "" and the search is skipped.
        var probe = (draft.Title + " " + FirstHeading(draft.Body)).Trim();
        if (probe.Length > 0)
        {
            // Semantic search for at most five hits. Any failure leaves dups empty, so duplicates
            // are simply not shown.
            try { dups = await _kb.SearchAsync(probe, KbSearchMode.Semantic, false, 5); } catch { /* ricerca inerte */ }
        }
        await StartFromDraftAsync(draft,
            "Ho preparato una prima bozza dalla chat. Dimmi come affinarla.", dups);
    }

    // --- Turno -------------------------------------------------------

    public async Task SendAsync(string instruction, IReadOnlyList<ChatImage>? images = null)
    {
        // Blank instructions, a turn already running, or missing authoring tools make the call a
        // no-op.
        instruction = instruction.Trim();
        var authoring = _backend.Authoring;
        if (instruction.Length == 0 || IsBusy || authoring is null) return;

        // With no configured model, the call only raises Changed so the page can react, and
        // nothing is sent.
        if (!_llm.IsConfigured)
        {
            Notify();
            return;
        }

        IsBusy = true;
        _baselineBody = Draft.Body; // riferimento per le evidenziazioni
        // Re-renders the current body without highlights, so the previous turn's highlights
        // disappear while this turn streams.
        if (Draft.Body.Length > 0)
            Draft.DraftHtml = (MarkupString)await _kb.RenderMarkdownAsync(Draft.Body);
        // The user's instruction is shown HTML-encoded as plain text, not rendered as Markdown.
        Transcript.Add(new ChatTurn
        {
            Role = ChatRole.User,
            RawMarkdown = instruction,
            Html = (MarkupString)WebUtility.HtmlEncode(instruction),
            AttachedImages = images ?? [],
        });
        // Placeholder assistant bubble that the streaming loop fills in.
        var asst = new ChatTurn { Role = ChatRole.Assistant, Streaming = true, Thinking = true };
        Transcript.Add(asst);
        Notify();

        // Flags written by the write_document callback and read by the streaming loop and by the
        // fallback check after it.
        var toolCalled = false;
        var draftPending = false;
        CancellationTokenSource? cts = null;
        try
        {
            var client = _llm.Create();

            var sink = new CitationCollector();
            var searchTool = authoring.CreateSearchTool(includeManuals: true, sink);

            // Runs whenever the model invokes write_document. It replaces all four fields, because
            // the model always sends the complete document, and it defers rendering to the loop
            // through draftPending.
            AITool writeTool = authoring.CreateWriteDocumentTool(draft =>
            {
                Draft.Title = draft.Title;
                Draft.Area = draft.Area;
                Draft.Tipo = draft.Tipo;
                Draft.Body = draft.Body;
                Draft.Dirty = true;
                toolCalled = true;
                draftPending = true;
                Notify();
            });

            // The system prompt requires a complete document on every write_document call, and
            // describes the four-backtick fallback format that is checked after streaming.
            var messages = new List<ChatMessage>
            {
                new(ChatRole.System,
                    "Sei un redattore tecnico esperto della Sala del Regno: impianti audio-video, antintrusione, " +
                    "videosorveglianza, climatizzazione, rete e relativi manuali. Stai redigendo INSIEME all'utente " +
                    "UNA SOLA nota della knowledge base, che evolve a ogni messaggio. Rispondi in italiano.\n" +
                    "STRUMENTO PRINCIPALE: hai `write_document(title, area, tipo, body)`. OGNI VOLTA che crei o " +
                    "modifichi la nota DEVI chiamare `write_document` passando il documento COMPLETO e aggiornato " +
                    "(mai un frammento o un diff: sempre l'intero testo). In chat NON incollare il documento: " +
                    "scrivi solo UNA frase breve su cosa hai cambiato (es. «Ho aggiunto la sezione sulla manutenzione " +
                    "e corretto i passi 2-3»).\n" +
                    "RICERCA: hai `search_kb` per cercare CONTENUTI nella knowledge base e `list_manuals` per i manuali. " +
                    "Usa `search_kb` per ancorare i contenuti a ciò che esiste già ed EVITARE DUPLICATI: se trovi " +
                    "una nota molto simile a quella richiesta, segnalalo in chat (con il titolo della nota " +
                    "esistente) prima di procedere.\n" +
                    "METADATI: scegli `area` e `tipo` coerenti con quelli già presenti nella KB; `title` chiaro e specifico.\n" +
                    "CORPO: Markdown ben strutturato (titoli, elenchi, **grassetto**, tabelle). NON inserire un " +
                    "frontmatter YAML dentro `body`: title/area/tipo viaggiano come argomenti del tool.\n" +
                    "DIAGRAMMI: NON usare MAI arte ASCII. Per schemi/flussi/topologie disegna in HTML inline dentro " +
                    "un blocco ```html (preferito) oppure ```svg a TRE backtick, con soli stili inline " +
                    "(niente <script>, niente classi CSS esterne).\n" +
                    "FALLBACK: se proprio non puoi chiamare `write_document`, allora — e solo allora — emetti la " +
                    "nota completa in un unico blocco esterno a QUATTRO backtick ````markdown (che RACCHIUDE gli " +
                    "eventuali diagrammi ```html/```svg a tre backtick) con in testa un frontmatter YAML tra --- " +
                    "con i campi title, area e tipo."),
            };
            // Order matters: replayed history, then the current document as system context, then
            // the new user message last.
            messages.AddRange(_turns);
            // Document context is added only when the draft has a body or a title.
            if (Draft.Body.Length > 0 || Draft.Title.Length > 0)
                messages.Add(new ChatMessage(ChatRole.System, CurrentDocContext()));
            messages.Add(BuildUserMessage(instruction, images));

            var options = new ChatOptions
            {
                ModelId = _llm.Model,
                MaxOutputTokens = _llm.MaxOutputTokens,
                Tools = new List<AITool> { writeTool, searchTool, authoring.CreateManualsTool() },
            };

            // Both the field and the local variable hold the same source; the local copy survives
            // Reset nulling the field, so it can still be disposed.
            _cts = cts = new CancellationTokenSource();
            var sb = new StringBuilder();
            // MinValue makes the first text update render at once.
            var last = DateTime.MinValue;
            var cancelled = false;
            try
            {
                await foreach (var update in client.GetStreamingResponseAsync(messages, options, cts.Token))
                {
                    if (!string.IsNullOrEmpty(update.Text))
                    {
                        sb.Append(update.Text);
                        asst.Thinking = false;
                        asst.RawMarkdown = sb.ToString();
                    }
                    // A draft written by the tool callback is rendered here, between stream
                    // updates, rather than inside the callback.
                    if (draftPending) { draftPending = false; await RenderDraftAsync(); }

                    // Chat HTML is rebuilt at most about every 55 ms to limit Markdown work; the
                    // final render after the loop covers any text that arrived in between.
                    if ((DateTime.UtcNow - last).TotalMilliseconds > 55)
                    {
                        asst.Html = RenderChat(asst.RawMarkdown);
                        last = DateTime.UtcNow;
                        Notify();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when Stop or Reset cancels the token; the partial text is kept.
                cancelled = true;
            }

            // A new session (Reset) cancelled this turn and let go of its token source: nothing of
            // the turn may land on the new session's draft or history.
            if (_cts != cts) return;

            // Rende l'eventuale bozza arrivata dopo l'ultimo aggiornamento.
            if (draftPending) await RenderDraftAsync();

            // From here on, full is the text stored in history and shown in the bubble.
            var full = sb.ToString();

            // Se il modello non ha chiamato il tool, ma ha prodotto una bozza
            // markdown pura nella risposta, usala come fallback.
            if (!toolCalled)
            {
                // Checks the streamed text for a fallback draft. When one is found, the bubble
                // shows a one-line summary instead of repeating the whole document.
                var fallback = _drafts.Detect(asst.RawMarkdown);
                if (fallback is not null)
                {
                    Draft.Title = fallback.Title;
                    Draft.Area = fallback.Area;
                    Draft.Tipo = fallback.Tipo;
                    Draft.Body = fallback.Body;
                    Draft.Dirty = true;
                    await RenderDraftAsync();
                    full = "Ho aggiornato il documento.";
                    toolCalled = true;
                }
            }

            // For example, a cancelled turn that streamed "Ho aggiunto" becomes "Ho
            // aggiunto\n\n_(interrotto)_", and one that streamed nothing becomes "_(interrotto)_".
            // Empty uncancelled replies get a message that depends on whether the draft changed.
            if (cancelled)
                full = (full.Length == 0 ? "" : full + "\n\n") + "_(interrotto)_";
            else if (string.IsNullOrWhiteSpace(full))
                full = toolCalled ? "Documento aggiornato." : "Non sono riuscito a produrre una bozza. Riprova a spiegare cosa ti serve.";

            asst.RawMarkdown = full;
            asst.Html = RenderChat(full);
            asst.Streaming = false;
            asst.Thinking = false;

            // History stores the final summary, not the document, because the current document is
            // sent separately as context.
            _turns.Add(new ChatMessage(ChatRole.User, instruction));
            _turns.Add(new ChatMessage(ChatRole.Assistant, full));
            // Keeps the last eight messages, that is four exchanges. After a fifth exchange the
            // count is 10, so the first 2 messages are removed.
            if (_turns.Count > 8) _turns.RemoveRange(0, _turns.Count - 8);
        }
        catch (Exception ex)
        {
            // Any other exception, including invalid image base64, ends the turn with an
            // HTML-encoded error in the bubble and adds nothing to history.
            asst.Streaming = false;
            asst.Thinking = false;
            asst.Html = (MarkupString)$"<span class='chat-error'>⚠️ {WebUtility.HtmlEncode(ex.Message)}</span>";
        }
        finally
        {
            cts?.Dispose();
            // After a Reset, _cts and IsBusy belong to the new session and its next turn.
            if (_cts == cts)
            {
                _cts = null;
                IsBusy = false;
            }
            Notify();
        }
    }

    /// <summary>
    /// Cancels only the turn in progress; it does nothing when no turn is running.
    /// </summary>
    public void Stop() => _cts?.Cancel();

    // --- Arming / salvataggio ----------------------------------------

    public void ArmKeep() => _armed = true;

    public bool TryConsumeArmed()
    {
        if (!_armed) return false;
        _armed = false;
        return true;
    }

    /// <summary>
    /// Passes the existing slug and its locality to the draft service. Dirty is cleared only after
    /// the save returns; if the save throws, the draft stays dirty.
    /// </summary>
    public async Task<string> SaveAsync()
    {
        var draft = new NoteDraft
        {
            Title = Draft.Title,
            Area = Draft.Area,
            Tipo = Draft.Tipo,
            Body = Draft.Body,
        };
        var slug = await _drafts.SaveAsync(draft, Draft.ExistingSlug, Draft.ExistingIsLocal);
        Draft.Dirty = false;
        Notify();
        return slug;
    }

    // --- Rendering ---------------------------------------------------

    private async Task RenderPlainAsync()
    {
        // An empty body yields an empty MarkupString.
        Draft.DraftHtml = Draft.Body.Length > 0
            ? (MarkupString)await _kb.RenderMarkdownAsync(Draft.Body)
            : default;
    }

    private async Task RenderDraftAsync()
    {
        // An empty body clears the preview; there is nothing to highlight.
        if (Draft.Body.Length == 0)
        {
            Draft.DraftHtml = default;
            Notify();
            return;
        }

        // Evidenziazione di ciò che è cambiato rispetto alla bozza
        // precedente, blocco per blocco.
        var body = string.IsNullOrWhiteSpace(_baselineBody)
            ? Draft.Body
            : WithHighlight(Draft.Body, SplitBlocks(_baselineBody).Select(Norm).ToHashSet());
        Draft.DraftHtml = (MarkupString)await _kb.RenderMarkdownAsync(body);
        Notify();
    }

    private MarkupString RenderChat(string md)
        => (MarkupString)HtmlRender.Process(Markdown.ToHtml(md ?? "", _md));

    private static ChatMessage BuildUserMessage(string text, IReadOnlyList<ChatImage>? images)
    {
        // Text-only message when there are no images; otherwise one text part plus one DataContent
        // per image, decoded from base64.
        if (images is null || images.Count == 0)
            return new ChatMessage(ChatRole.User, text);

        var parts = new List<AIContent> { new TextContent(text) };
        foreach (var img in images)
            parts.Add(new DataContent(Convert.FromBase64String(img.Base64), img.MediaType));
        return new ChatMessage(ChatRole.User, parts);
    }

    /// <summary>Documento corrente in chiaro, da tenere nel contesto.</summary>
    private string CurrentDocContext()
    {
        // For example, title "Router", empty area and tipo "guida" produce the header line,
        // "title: Router", "tipo: guida", "---" and then the body. Empty area or tipo lines are
        // omitted, but the title line is always written.
        var sb = new StringBuilder();
        sb.Append("DOCUMENTO CORRENTE (la nota che stai redigendo). Applica le richieste e richiama write_document ")
          .Append("con il testo COMPLETO aggiornato.\n");
        sb.Append("title: ").Append(Draft.Title).Append('\n');
        if (!string.IsNullOrEmpty(Draft.Area)) sb.Append("area: ").Append(Draft.Area).Append('\n');
        if (!string.IsNullOrEmpty(Draft.Tipo)) sb.Append("tipo: ").Append(Draft.Tipo).Append('\n');
        sb.Append("---\n").Append(Draft.Body);
        return sb.ToString();
    }

    /// <summary>Un paragrafo normalizzato per il confronto con la base.</summary>
    private static string Norm(string s) => s.Trim();

    /// <summary>
    /// Blocchi di un corpo Markdown: paragrafi separati da righe vuote, con
    /// un blocco unico per ogni recinto di codice (anche se contiene righe
    /// vuote) e spazi esterni rimossi. Serve sia all'evidenziazione delle
    /// modifiche sia al confronto con la bozza precedente.
    /// </summary>
    private static List<string> SplitBlocks(string body)
    {
        var blocks = new List<string>();
        var cur = new List<string>();
        // Drops blank lines at the edges of the collected lines and emits them as one block when
        // anything is left.
        void Flush()
        {
            while (cur.Count > 0 && cur[^1].Trim().Length == 0) cur.RemoveAt(cur.Count - 1);
            while (cur.Count > 0 && cur[0].Trim().Length == 0) cur.RemoveAt(0);
            if (cur.Count > 0) blocks.Add(string.Join("\n", cur));
            cur.Clear();
        }

        var inFence = false;
        var fence = "```";
        // Line endings are normalised so that CRLF and LF bodies split into the same blocks.
        foreach (var line in body.Replace("\r\n", "\n").Split('\n'))
        {
            var t = line.TrimStart();
            // A fence is any line whose trimmed start is ``` or ~~~; while inside a fence, blank
            // lines do not end the block.
            var isFence = t.StartsWith("```") || t.StartsWith("~~~");
            if (inFence)
            {
                cur.Add(line);
                // Only the same marker closes the fence. For example, a ~~~ line inside a ```
                // fence stays part of the code.
                if (isFence && t.StartsWith(fence)) inFence = false;
            }
            else if (isFence)
            {
                inFence = true;
                fence = t.StartsWith("~~~") ? "~~~" : "```";
                cur.Add(line);
            }
            else if (t.Length == 0)
            {
                // A blank line outside a fence ends the current paragraph block.
                Flush();
            }
            else
            {
                cur.Add(line);
            }
        }
        // Emits the last block, since the body need not end with a blank line.
        Flush();
        return blocks;
    }

    /// <summary>
    /// For example, with baseline blocks "A" and "B" and a new body "A\n\nC", "A" is copied plainly
    /// and "C" is wrapped in an edit-hl div. The blank lines inside the div let the Markdown
    /// renderer still parse the block.
    /// </summary>
    private static string WithHighlight(string body, HashSet<string> baselineBlocks)
    {
        var sb = new StringBuilder();
        foreach (var block in SplitBlocks(body))
        {
            // Matching is by exact trimmed text. A moved but unchanged block is not highlighted,
            // and an edited block is highlighted as a whole.
            if (baselineBlocks.Contains(Norm(block)))
                sb.Append(block).Append("\n\n");
            else
                sb.Append("\n<div class=\"edit-hl\">\n\n").Append(block).Append("\n\n</div>\n\n");
        }
        return sb.ToString();
    }

    // --- Helper ------------------------------------------------------

    private void Reset()
    {
        // Cancels a running turn. Nulling _cts makes that turn return before touching the draft,
        // and keeps its finally block from resetting IsBusy.
        _cts?.Cancel();
        _cts = null;
        _turns.Clear();
        Transcript.Clear();
        DuplicateHits = [];
        _baselineBody = "";
        Draft.Title = "";
        Draft.Area = "";
        Draft.Tipo = "";
        Draft.Body = "";
        Draft.DraftHtml = default;
        Draft.Dirty = false;
        Draft.ExistingSlug = null;
        Draft.ExistingIsLocal = false;
        IsBusy = false;
    }

    private ChatTurn Greeting(string text)
        => new()
        {
            Role = ChatRole.Assistant,
            RawMarkdown = text,
            Html = RenderChat(text),
        };

    /// <summary>
    /// Returns the text of the first line that starts with '#'; for example, "## Manutenzione "
    /// gives "Manutenzione". Returns "" when there is no heading.
    /// </summary>
    private static string FirstHeading(string body)
    {
        foreach (var line in body.Replace("\r\n", "\n").Split('\n'))
        {
            var t = line.TrimStart();
            if (t.StartsWith('#')) return t.TrimStart('#', ' ').Trim();
        }
        return "";
    }
}
