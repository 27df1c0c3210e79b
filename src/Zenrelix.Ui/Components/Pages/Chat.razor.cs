/*
 * Renders the chat page by hand-building the render tree. It shows one of three views: a notice
 * when chat is unavailable, an empty home with suggestion cards and recent conversations, or the
 * live transcript with citations, draft-note editors and copy buttons. Conversation data, the busy
 * flag and sending all live in the injected ChatSession, whose Changed event re-renders the page.
 * The component itself keeps only composer text, toggles, pasted images waiting to be sent, copy
 * feedback and per-turn drafts. JavaScript interop handles the clipboard, printing, toasts,
 * mermaid diagrams, scrolling, autosizing and image paste; the paste script calls back into
 * OnImagePasted through a DotNetObjectReference that Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenrelix.Engine.Ai;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components.Pages;

/// <summary>
/// Makes the component routable at /chat; its markup comes from BuildRenderTree below rather than a
/// template.
/// </summary>
[Route("/chat")]
public class Chat : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ILauncher Launcher { get; set; } = null!;
    [Inject] private IKbFileUrlProvider Urls { get; set; } = null!;
    [Inject] private KbImageIndex Images { get; set; } = null!;
    [Inject] private IChatExporter Exporter { get; set; } = null!;
    [Inject] private IAuthoringSession Authoring { get; set; } = null!;
    [Inject] private INoteDraftService Drafts { get; set; } = null!;
    [Inject] private ReaderState Reader { get; set; } = null!;
    /// <summary>
    /// Holds the transcript, the conversation list and the busy flag; most buttons here delegate to
    /// it, and its Changed event drives re-rendering.
    /// </summary>
    [Inject] private ChatSession Session { get; set; } = null!;

    /// <summary>
    /// Bound to the composer textarea on every input event; Send trims it and clears it.
    /// </summary>
    private string _input = "";
    private bool _includeManuals;
    /// <summary>
    /// Only shown as a checkbox when Session.WebSearchAvailable is true, but its current value is
    /// passed to every SendAsync call.
    /// </summary>
    private bool _webSearch;   // opt-in per invocazione
    /// <summary>
    /// Filled by the element capture on the transcript div and passed to the scroll script; it has
    /// no value before the conversation view has rendered.
    /// </summary>
    private ElementReference _transcriptEl;
    /// <summary>
    /// Transcript count seen at the last after-render pass, so the page scrolls only when turns are
    /// added.
    /// </summary>
    private int _lastCount;
    /// <summary>
    /// Composer textarea reference, used for focus, paste hookup and autosizing after each render.
    /// </summary>
    private ElementReference _composerEl;

    /// <summary>
    /// Images pasted through OnImagePasted that wait for the next message; each is shown as a
    /// removable thumbnail, and Send hands over a copy before clearing the list.
    /// </summary>
    private readonly List<ChatImage> _pendingImages = new();

    /// <summary>
    /// Created lazily in OnAfterRenderAsync so the paste script can call OnImagePasted; released in
    /// Dispose.
    /// </summary>
    private DotNetObjectReference<Chat>? _imgRef;

    /// <summary>
    /// Compared by reference, so only the exact turn that was copied shows the check mark.
    /// </summary>
    private ChatTurn? _copied;          // msg per cui mostrare l'icona "copiato"

    /// <summary>
    /// Per-turn cache of detected drafts; a null value records that detection found no draft, so
    /// Detect is not rerun on every render and edits made in a DraftEdit survive re-renders.
    /// </summary>
    private readonly Dictionary<ChatTurn, DraftEdit?> _drafts = new();
    /// <summary>
    /// Guards ExportPdf against a second run and switches its button label while the PDF is
    /// generated.
    /// </summary>
    private bool _exporting;
    /// <summary>
    /// Guards CreateNoteFromChat against double clicks and switches its button label.
    /// </summary>
    private bool _creatingNote;

    /// <summary>Bozza di nota del singolo turno assistente: editabile inline prima del salvataggio.</summary>
    private sealed class DraftEdit
    {
        /// <summary>
        /// True while SaveAsync runs; it disables the save button.
        /// </summary>
        public bool Saving;
        /// <summary>
        /// Set after a successful save; it keeps the button disabled so a draft is saved at most
        /// once.
        /// </summary>
        public bool Saved;
        /// <summary>
        /// Title, Area and Tipo are edited through inputs; Body keeps the detected text and is
        /// saved unchanged.
        /// </summary>
        public string Title = "", Area = "", Tipo = "", Body = "";
        /// <summary>
        /// Progress text, the message returned by SaveAsync, or "Errore: " plus the exception
        /// message.
        /// </summary>
        public string Status = "";
    }

    // Suggerimenti mostrati nella home vuota.
    private static readonly Suggestion[] Suggestions =
    [
        new("🔊", "Audio‑video", "Come avvio l'impianto audio‑video della sala?"),
        new("🎥", "Videosorveglianza", "Come controllo le telecamere della sala?"),
        new("🌡️", "Clima", "Come imposto la climatizzazione?"),
        new("📘", "Manuali", "Quali manuali ci sono per l'antintrusione?"),
    ];
    /// <summary>
    /// Q is the question sent when the card is clicked; Icon and Cat are only displayed.
    /// </summary>
    private record Suggestion(string Icon, string Cat, string Q);

    /// <summary>
    /// Picks a view from Session.ChatAvailable and whether the transcript is empty. Sequence
    /// numbers are literal constants per call site so the diff can match frames between renders;
    /// repeating them inside loops is expected. Keep them constant when editing, and never compute
    /// them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty transcript selects the home view and adds the is-empty class.
        var empty = Session.Transcript.Count == 0;

        // Composer condiviso tra home vuota e conversazione.
        RenderFragment composer = b =>
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "composer");
            // Thumbnails appear only when the session accepts images and at least one is pending.
            if (Session.SupportsImages && _pendingImages.Count > 0)
            {
                b.OpenElement(2, "div");
                b.AddAttribute(3, "class", "composer-attach");
                foreach (var img in _pendingImages)
                {
                    b.OpenElement(4, "div");
                    b.AddAttribute(5, "class", "composer-thumb");
                    b.OpenElement(6, "img");
                    // Builds a data URL from the stored base64 and media type, so the preview
                    // needs no request.
                    b.AddAttribute(7, "src", "data:" + img.MediaType + ";base64," + img.Base64);
                    b.AddAttribute(8, "alt", "allegato");
                    b.CloseElement();
                    b.AddMarkupContent(9, " ");
                    b.OpenElement(10, "button");
                    b.AddAttribute(11, "class", "composer-thumb-x");
                    // The foreach variable is fresh on each pass, so each remove button removes
                    // its own image; the event callback re-renders afterwards.
                    b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveImage(img)));
                    b.AddAttribute(13, "title", "Rimuovi");
                    b.AddMarkupContent(14, "×");
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
            }

            b.OpenElement(15, "div");
            b.AddAttribute(16, "class", "composer-box");
            b.OpenElement(17, "textarea");
            b.AddAttribute(18, "class", "composer-input");
            b.AddAttribute(19, "rows", "1");
            b.AddAttribute(20, "placeholder", "Scrivi qui la tua domanda…");
            // Enter without Shift sends through OnKey; Shift+Enter is left to the textarea.
            b.AddAttribute(21, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            // The textarea is locked while an answer is in progress.
            b.AddAttribute(22, "disabled", Session.IsBusy);
            // Together with the next two lines this is a manual two-way binding: the value comes
            // from _input, every input event writes it back, and SetUpdatesAttributeName tells the
            // renderer the browser also changes the value attribute.
            b.AddAttribute(23, "value", BindConverter.FormatValue(_input));
            b.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, value => _input = value, _input));
            b.SetUpdatesAttributeName("value");
            b.AddElementReferenceCapture(25, r => _composerEl = r);
            b.CloseElement();
            // While busy, a stop button that calls Session.Stop replaces the send button.
            if (Session.IsBusy)
            {
                b.OpenElement(26, "button");
                b.AddAttribute(27, "class", "composer-stop");
                b.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.Stop()));
                b.AddAttribute(29, "title", "Interrompi");
                b.AddMarkupContent(30, "■");
                b.CloseElement();
            }
            else
            {
                b.OpenElement(31, "button");
                b.AddAttribute(32, "class", "composer-send");
                b.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Send));
                // Disabled when the trimmed input is empty; Send checks the same condition again.
                b.AddAttribute(34, "disabled", _input.Trim().Length == 0);
                b.AddMarkupContent(35, "↑");
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(36, " ");

            b.OpenElement(37, "div");
            b.AddAttribute(38, "class", "manuals-row composer-manuals-row");
            b.OpenElement(39, "label");
            b.AddAttribute(40, "class", "composer-manuals");
            b.OpenElement(41, "input");
            b.AddAttribute(42, "type", "checkbox");
            // Checkbox binding on change, written back to _includeManuals and passed to each
            // SendAsync call.
            b.AddAttribute(43, "checked", BindConverter.FormatValue(_includeManuals));
            b.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => _includeManuals = value, _includeManuals));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(45, " Includi i manuali PDF nel contesto ");
            b.CloseElement();
            b.AddMarkupContent(46, " ");
            b.AddMarkupContent(47, "<span class=\"info-dot\" tabindex=\"0\" role=\"note\" aria-label=\"Differenza tra note e manuali PDF\" title=\"Le note sono spiegazioni già pronte: contesto più rapido e risposte più chiare. I manuali PDF aggiungono il testo integrale dei PDF (più lento e più tecnico). Tienili esclusi se ti bastano le note.\">i</span>");
            // The web search toggle and its tooltip are rendered only when the session reports it
            // available.
            if (Session.WebSearchAvailable)
            {
                b.OpenElement(48, "label");
                b.AddAttribute(49, "class", "composer-manuals");
                b.OpenElement(50, "input");
                b.AddAttribute(51, "type", "checkbox");
                b.AddAttribute(52, "checked", BindConverter.FormatValue(_webSearch));
                b.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder(this, value => _webSearch = value, _webSearch));
                b.SetUpdatesAttributeName("checked");
                b.CloseElement();
                b.AddMarkupContent(54, " 🌐 Cerca sul web ");
                b.CloseElement();
                b.AddMarkupContent(55, " ");
                b.OpenElement(56, "span");
                b.AddAttribute(57, "class", "info-dot");
                b.AddAttribute(58, "tabindex", "0");
                b.AddAttribute(59, "role", "note");
                b.AddAttribute(60, "aria-label", "Ricerca sul web");
                // The tooltip names the search provider through Session.WebSearchProviderLabel.
                b.AddAttribute(61, "title", "Permette all'assistente di cercare su Internet (" + Session.WebSearchProviderLabel + ") quando la knowledge base non basta. Attivala solo se serve: le ricerche vengono inviate a un servizio esterno.");
                b.AddContent(62, "i");
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        };

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "chat-main " + (empty ? "is-empty" : ""));
        // Without the semantic index only the notice is rendered: no composer, home or transcript.
        if (!Session.ChatAvailable)
        {
            builder.AddMarkupContent(65, "<div class=\"chat-notice\">La chat richiede l'indice semantico (configura la cartella del modello).</div>");
        }
        else if (empty)
        {
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "chat-home");
            builder.AddMarkupContent(68, "<h1 class=\"chat-greet\">Quali informazioni ti servono sulla Sala del Regno?</h1> ");
            builder.AddMarkupContent(69, "<p class=\"chat-greet-sub\">Impianti audio‑video, antintrusione, videosorveglianza, clima e rete — chiedi pure.</p> ");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "chat-suggest");
            foreach (var s in Suggestions)
            {
                builder.OpenElement(72, "button");
                builder.AddAttribute(73, "class", "suggest-card");
                // Each card captures its own suggestion and sends its question through
                // SendSuggestion.
                builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendSuggestion(s.Q)));
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "suggest-ico");
                builder.AddContent(77, s.Icon);
                builder.CloseElement();
                builder.AddMarkupContent(78, " ");
                builder.OpenElement(79, "span");
                builder.AddAttribute(80, "class", "suggest-body");
                builder.OpenElement(81, "span");
                builder.AddAttribute(82, "class", "suggest-cat");
                builder.AddContent(83, s.Cat);
                builder.CloseElement();
                builder.AddMarkupContent(84, " ");
                builder.OpenElement(85, "span");
                builder.AddAttribute(86, "class", "suggest-q");
                builder.AddContent(87, s.Q);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(88, " ");
            builder.AddContent(89, composer);
            // Without an API key the composer still appears, with a pointer to the settings page
            // below it.
            if (!Session.HasApiKey)
            {
                builder.AddMarkupContent(90, "<div class=\"chat-keynote\">Configura il provider AI in <a href=\"settings\">Impostazioni</a> per usare la chat.</div>");
            }
            // Recent conversations are listed only on the empty home; clicking a row selects it.
            if (Session.Conversations.Count > 0)
            {
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "recents");
                builder.AddMarkupContent(93, "<div class=\"recents-head\">Conversazioni recenti</div>");
                foreach (var c in Session.Conversations)
                {
                    builder.OpenElement(94, "div");
                    builder.AddAttribute(95, "class", "recent");
                    builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(c.Id)));
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "class", "recent-text");
                    builder.OpenElement(99, "span");
                    builder.AddAttribute(100, "class", "recent-title");
                    builder.AddContent(101, c.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(102, " ");
                    builder.OpenElement(103, "span");
                    builder.AddAttribute(104, "class", "recent-when");
                    builder.AddContent(105, c.When);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(106, " ");
                    builder.OpenElement(107, "button");
                    builder.AddAttribute(108, "class", "recent-del");
                    // Stops the click from bubbling to the row, so deleting a conversation does
                    // not also select it.
                    builder.AddEventStopPropagationAttribute(109, "onclick", true);
                    builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(c.Id)));
                    builder.AddAttribute(111, "title", "Elimina");
                    builder.AddMarkupContent(112, "×");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "chat-head");
            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "class", "chat-new");
            builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewChat));
            builder.AddMarkupContent(118, "＋ Nuova chat");
            builder.CloseElement();
            // Offered only when drafts can be saved and authoring is available.
            if (Drafts.CanSave && Authoring.Available)
            {
                builder.OpenElement(119, "button");
                builder.AddAttribute(120, "class", "chat-new");
                builder.AddAttribute(121, "style", "margin-inline-start:8px");
                builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNoteFromChat));
                builder.AddAttribute(123, "disabled", _creatingNote);
                builder.AddContent(124, _creatingNote ? "Preparo la bozza…" : "✎ Crea una nota da questa chat");
                builder.CloseElement();
            }
            // The tools need a current conversation id; SharePdf uses it to build the PDF link.
            if (Session.CurrentConvId is not null)
            {
                builder.OpenElement(125, "div");
                builder.AddAttribute(126, "class", "chat-tools");
                builder.OpenElement(127, "button");
                builder.AddAttribute(128, "class", "chat-tool");
                builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Print));
                builder.AddAttribute(130, "disabled", Session.IsBusy);
                builder.AddAttribute(131, "title", "Stampa la conversazione");
                builder.AddMarkupContent(132, "🖨 Stampa");
                builder.CloseElement();
                if (Exporter.CanSaveLocally)
                {
                    builder.OpenElement(133, "button");
                    builder.AddAttribute(134, "class", "chat-tool");
                    builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportPdf));
                    // Disabled while an answer streams or a PDF is being generated.
                    builder.AddAttribute(136, "disabled", Session.IsBusy || _exporting);
                    builder.AddAttribute(137, "title", "Esporta la conversazione in PDF");
                    builder.AddContent(138, _exporting ? "Genero il PDF…" : "⤓ Esporta PDF");
                    builder.CloseElement();
                }
                if (Exporter.CanShare)
                {
                    builder.OpenElement(139, "button");
                    builder.AddAttribute(140, "class", "chat-tool");
                    builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SharePdf));
                    builder.AddAttribute(142, "disabled", Session.IsBusy);
                    builder.AddAttribute(143, "title", "Condividi la conversazione in PDF");
                    builder.AddMarkupContent(144, "⤴ Condividi");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(145, " ");

            builder.OpenElement(146, "div");
            builder.AddAttribute(147, "class", "transcript");
            // Captures the transcript container for the scroll call in OnAfterRenderAsync.
            builder.AddElementReferenceCapture(148, r => _transcriptEl = r);
            foreach (var t in Session.Transcript)
            {
                builder.OpenElement(149, "div");
                // Any role other than User gets the assistant styling.
                builder.AddAttribute(150, "class", "row " + (t.Role == Microsoft.Extensions.AI.ChatRole.User ? "user" : "assistant"));
                builder.OpenElement(151, "div");
                builder.AddAttribute(152, "class", "bubble " + (t.Streaming ? "streaming" : ""));
                // A thinking turn shows animated dots instead of content.
                if (t.Thinking)
                {
                    builder.AddMarkupContent(153, "<div class=\"thinking\"><span></span><span></span><span></span></div>");
                }
                else
                {
                    builder.OpenElement(154, "div");
                    builder.AddAttribute(155, "class", "content");
                    builder.AddContent(156, t.Html);
                    builder.CloseElement();
                }

                if (t.Role == Microsoft.Extensions.AI.ChatRole.User && t.AttachedImages.Count > 0)
                {
                    builder.OpenElement(157, "div");
                    builder.AddAttribute(158, "class", "msg-images");
                    foreach (var img in t.AttachedImages)
                    {
                        builder.OpenElement(159, "img");
                        builder.AddAttribute(160, "class", "msg-image");
                        builder.AddAttribute(161, "src", "data:" + img.MediaType + ";base64," + img.Base64);
                        builder.AddAttribute(162, "alt", "immagine");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // Citations are shown only for assistant turns that are past the thinking stage;
                // clicks go to OpenCitation.
                if (t.Role == Microsoft.Extensions.AI.ChatRole.Assistant && t.Citations.Count > 0 && !t.Thinking)
                {
                    builder.OpenComponent<CitationsPanel>(163);
                    builder.AddComponentParameter(164, "Citations", t.Citations);
                    builder.AddComponentParameter(165, "OnOpen", EventCallback.Factory.Create<Citation>(this, OpenCitation));
                    builder.CloseComponent();
                }

                // Draft detection runs only on finished assistant turns. Because GetDraft caches
                // its first result, checking a partial stream would fix that result for good.
                if (t.Role == Microsoft.Extensions.AI.ChatRole.Assistant && !t.Thinking && !t.Streaming && Drafts.CanSave)
                {
                    var draft = GetDraft(t);
                    if (draft is not null)
                    {
                        builder.OpenElement(166, "div");
                        builder.AddAttribute(167, "class", "doc-save");
                        builder.AddMarkupContent(168, "<div class=\"doc-save-h\">📄 Documento pronto per la knowledge base</div> ");
                        builder.OpenElement(169, "div");
                        builder.AddAttribute(170, "class", "doc-save-row");
                        builder.OpenElement(171, "input");
                        builder.AddAttribute(172, "class", "field-input");
                        builder.AddAttribute(173, "placeholder", "titolo");
                        builder.AddAttribute(174, "value", BindConverter.FormatValue(draft.Title));
                        // Change binding: the captured draft object is updated in place when the
                        // field loses focus, not on each keystroke.
                        builder.AddAttribute(175, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Title = value, draft.Title));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.AddMarkupContent(176, " ");
                        builder.OpenElement(177, "input");
                        builder.AddAttribute(178, "class", "field-input");
                        builder.AddAttribute(179, "placeholder", "area");
                        builder.AddAttribute(180, "value", BindConverter.FormatValue(draft.Area));
                        builder.AddAttribute(181, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Area = value, draft.Area));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.AddMarkupContent(182, " ");
                        builder.OpenElement(183, "input");
                        builder.AddAttribute(184, "class", "field-input");
                        builder.AddAttribute(185, "placeholder", "tipo");
                        builder.AddAttribute(186, "value", BindConverter.FormatValue(draft.Tipo));
                        builder.AddAttribute(187, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Tipo = value, draft.Tipo));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(188, " ");
                        builder.OpenElement(189, "div");
                        builder.AddAttribute(190, "class", "doc-save-actions");
                        builder.OpenElement(191, "button");
                        builder.AddAttribute(192, "class", "btn-primary");
                        builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveDraft(draft)));
                        // Disabled during the save and after it succeeds.
                        builder.AddAttribute(194, "disabled", draft.Saving || draft.Saved);
                        builder.AddContent(195, draft.Saved ? "Salvato ✓" : "Salva nella KB");
                        builder.CloseElement();
                        builder.AddMarkupContent(196, " ");
                        builder.OpenElement(197, "span");
                        builder.AddAttribute(198, "class", "field-status");
                        builder.AddContent(199, draft.Status);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                // Every finished turn with markdown gets a copy button, user turns included.
                if (!t.Thinking && !t.Streaming && !string.IsNullOrWhiteSpace(t.RawMarkdown))
                {
                    // While this turn is the last one copied, the button shows a check mark and
                    // the title "Copiato".
                    var copied = ReferenceEquals(_copied, t);
                    builder.OpenElement(200, "div");
                    builder.AddAttribute(201, "class", "msg-actions");
                    builder.OpenElement(202, "button");
                    builder.AddAttribute(203, "class", "msg-copy " + (copied ? "copied" : ""));
                    builder.AddAttribute(204, "type", "button");
                    builder.AddAttribute(205, "title", copied ? "Copiato" : "Copia");
                    builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(t)));
                    if (copied)
                    {
                        builder.AddMarkupContent(207, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.4\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><polyline points=\"20 6 9 17 4 12\"></polyline></svg>");
                    }
                    else
                    {
                        builder.AddMarkupContent(208, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><rect x=\"9\" y=\"9\" width=\"13\" height=\"13\" rx=\"2\" ry=\"2\"></rect><path d=\"M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1\"></path></svg>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddContent(209, composer);
            if (!Session.HasApiKey)
            {
                builder.AddMarkupContent(210, "<div class=\"chat-keynote chat-keynote-bottom\">Configura il provider AI in <a href=\"settings\">Impostazioni</a> per usare la chat.</div>");
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to session changes; Dispose removes the handler.
    /// </summary>
    protected override void OnInitialized()
        => Session.Changed += OnChanged;

    /// <summary>
    /// Copies the turn's raw markdown. If the clipboard call throws, it returns with no feedback.
    /// Otherwise it shows the check mark for 1400 ms. If turn A and then turn B are copied within
    /// that time, A's delay finds _copied set to B and leaves it, and B's own delay clears it.
    /// </summary>
    private async Task Copy(ChatTurn t)
    {
        try
        {
            // Mette il markdown originale negli appunti (la UI resta HTML renderizzato).
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", t.RawMarkdown);
        }
        catch { return; }

        _copied = t;
        StateHasChanged();
        await Task.Delay(1400);
        if (ReferenceEquals(_copied, t)) { _copied = null; StateHasChanged(); }
    }

    /// <summary>
    /// Sends the trimmed input with the current toggles and any pending images. Blank input is
    /// ignored.
    /// </summary>
    private async Task Send()
    {
        var q = _input.Trim();
        if (q.Length == 0) return;
        _input = "";
        // Copies the list before clearing it: two pasted images give a new two-item list for
        // SendAsync while the field becomes empty; with none, null is passed.
        var imgs = _pendingImages.Count > 0 ? _pendingImages.ToList() : null;
        _pendingImages.Clear();
        StateHasChanged(); // applica subito il reset della textarea (keydown non passa per binding)
        await Task.Yield(); // il cancel di @oninput arriva dopo keydown: lascialo atterrare prima
        await Session.SendAsync(q, _includeManuals, _webSearch, imgs);
    }

    /// <summary>
    /// With an API key the suggestion is sent at once; without one it is only put in the composer
    /// and shown.
    /// </summary>
    private async Task SendSuggestion(string text)
    {
        _input = text;
        if (Session.HasApiKey) await Send();
        else StateHasChanged();
    }

    /// <summary>
    /// Called by the paste script through _imgRef. Pastes over the size limit get a toast instead
    /// of being added, and a missing media type defaults to image/png.
    /// </summary>
    [JSInvokable]
    public Task OnImagePasted(string base64, string mediaType)
    {
        // Base64 holds 3 bytes in 4 characters, so 8,400,000 characters decode to 6,300,000 bytes.
        if (base64.Length > 8_400_000)   // ~6 MB di binario
        {
            _ = JS.InvokeVoidAsync("zenrelix.toast", "Immagine troppo grande (max ~6 MB).");
            return Task.CompletedTask;
        }
        _pendingImages.Add(new ChatImage(base64, string.IsNullOrEmpty(mediaType) ? "image/png" : mediaType));
        // Re-renders through the component's dispatcher, because the call comes from JavaScript
        // rather than a UI event.
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Removes the first matching entry; the event callback triggers the re-render.
    /// </summary>
    private void RemoveImage(ChatImage img) => _pendingImages.Remove(img);

    /// <summary>
    /// These three delegate to the session; the view updates through the Changed event or the
    /// callback's own re-render.
    /// </summary>
    private void NewChat() => Session.NewChat();
    private void Select(string id) => Session.Select(id);
    private void Delete(string id) => Session.Delete(id);

    /// <summary>
    /// Falls back to "Chat" when there is no current id or it matches no conversation.
    /// </summary>
    private string CurrentTitle =>
        Session.Conversations.FirstOrDefault(c => c.Id == Session.CurrentConvId)?.Title ?? "Chat";

    /// <summary>
    /// Keeps the same finished, non-blank turns that show a copy button and maps them to export
    /// records. ToList fixes the list at the moment of the call.
    /// </summary>
    private IEnumerable<ExportTurn> ExportTurns() =>
        Session.Transcript
            .Where(t => !t.Thinking && !t.Streaming && !string.IsNullOrWhiteSpace(t.RawMarkdown))
            .Select(t => new ExportTurn(
                t.Role == Microsoft.Extensions.AI.ChatRole.User, t.RawMarkdown, t.Citations))
            .ToList();

    /// <summary>Stampa la conversazione.</summary>
    private async Task Print()
    {
        // Builds print HTML with the same-origin mermaid source and the app's file URL mapping.
        // Exceptions from the print script are ignored.
        var html = ChatExportHtml.Build(CurrentTitle, ExportTurns(),
            ChatExportHtml.SameOriginMermaidSrc, Images, Urls.ToFileUrl);
        try { await JS.InvokeVoidAsync("zenrelix.printHtml", html); } catch { /* annullata */ }
    }

    /// <summary>Salva la conversazione in PDF (render off-DOM, percorsi in-app).</summary>
    private async Task ExportPdf()
    {
        // Returns at once if an export is already running. Otherwise it builds HTML with the
        // off-screen mermaid source and file URLs, saves through the exporter and shows the
        // returned text as a toast. The finally block always clears the flag and re-renders.
        if (_exporting) return;
        _exporting = true;
        StateHasChanged();
        try
        {
            var html = ChatExportHtml.Build(CurrentTitle, ExportTurns(),
                ChatExportHtml.OffscreenMermaidSrc, Images, ChatExportHtml.OffscreenFileUrl);
            var result = await Exporter.SavePdfAsync(CurrentTitle, html);
            try { await JS.InvokeVoidAsync("zenrelix.toast", result); } catch { }
        }
        finally
        {
            _exporting = false;
            StateHasChanged();
        }
    }

    /// <summary>Condivide il link al PDF della conversazione (o lo scarica).</summary>
    private async Task SharePdf()
    {
        // Without a current conversation id there is nothing to link to, so it returns. Otherwise
        // the exporter builds the URL and the script shares or downloads it.
        var id = Session.CurrentConvId;
        if (id is null) return;
        var url = Exporter.PdfUrl(id, CurrentTitle);
        try { await JS.InvokeVoidAsync("zenrelix.shareOrDownloadPdf", CurrentTitle, url); } catch { /* annullata */ }
    }

    /// <summary>
    /// Turns the finished turns into (isUser, markdown) pairs and starts an authoring session from
    /// them, then navigates to /edit. If StartFromChatAsync throws, the navigation is skipped and
    /// the finally block still clears the flag.
    /// </summary>
    private async Task CreateNoteFromChat()
    {
        if (_creatingNote) return;
        _creatingNote = true;
        StateHasChanged();
        try
        {
            var turns = Session.Transcript
                .Where(t => !t.Thinking && !t.Streaming && !string.IsNullOrWhiteSpace(t.RawMarkdown))
                .Select(t => (t.Role == Microsoft.Extensions.AI.ChatRole.User, t.RawMarkdown))
                .ToList();
            await Authoring.StartFromChatAsync(turns);
            Nav.NavigateTo("/edit");
        }
        finally
        {
            _creatingNote = false;
        }
    }

    /// <summary>
    /// Send is not awaited here; the keydown handler returns while sending continues.
    /// </summary>
    private void OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && !e.ShiftKey) _ = Send();
    }

    /// <summary>Apre la fonte di una citazione:
    /// manuale PDF (Url) → browser; nota di knowledge → reader ancorato a pagina/sezione.</summary>
    private async Task OpenCitation(Citation c)
    {
        // A citation with a URL opens through the launcher and skips the note reader.
        if (!string.IsNullOrEmpty(c.Url))
        {
            await Launcher.OpenExternalAsync(c.Url);
            return;
        }
        // A page number takes priority over the heading: page 12 gives "12"; page 0 with a heading
        // gives its slug from HeadingSlug.Make; neither gives a null anchor.
        var anchor = c.Page > 0 ? c.Page.ToString()
            : string.IsNullOrEmpty(c.Heading) ? null : Zenrelix.Engine.Navigation.HeadingSlug.Make(c.Heading!);
        await Reader.OpenNoteAsync(c.Slug, anchor, "chat", "Chat");
    }

    /// <summary>Caricamento iniziale e focus automatico, una sola volta.</summary>
    private bool _loadedOnce;

    /// <summary>
    /// The first render loads the session once and focuses the composer. Every render then runs
    /// mermaid when idle, scrolls if the turn count changed, and re-hooks paste and autosizing,
    /// ignoring script errors.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && !_loadedOnce)
        {
            _loadedOnce = true;
            // Loading happens after the first render, so the first render uses whatever state the
            // session had before.
            await Session.EnsureLoadedAsync();
            if (Session.ChatAvailable)
                try { await _composerEl.FocusAsync(); } catch { }
        }

        // Render dei diagrammi mermaid a risposta completata.
        if (!Session.IsBusy)
            try { await JS.InvokeVoidAsync("zenrelix.runMermaidAll"); } catch { /* best-effort */ }

        // A send that adds a user turn and an answer turn moves the count, say from 4 to 6, and
        // scrolls once. Streaming updates keep it at 6 and do not scroll.
        if (Session.Transcript.Count != _lastCount)
        {
            _lastCount = Session.Transcript.Count;
            try { await JS.InvokeVoidAsync("zenrelix.scrollToEnd", _transcriptEl); } catch { }
        }

        if (Session.SupportsImages && Session.ChatAvailable)
        {
            // Created once and reused, so the script always gets the same reference; Dispose
            // releases it.
            _imgRef ??= DotNetObjectReference.Create(this);
            try { await JS.InvokeVoidAsync("zenrelix.initComposerPaste", _composerEl, _imgRef); }
            catch { /* best-effort */ }
        }

        if (Session.ChatAvailable)
            try { await JS.InvokeVoidAsync("zenrelix.autosizeComposer", _composerEl); }
            catch { /* best-effort */ }
    }

    /// <summary>Bozza di nota del turno, se presente: modificabile e salvabile nella knowledge.
    /// Creata una sola volta per turno.</summary>
    private DraftEdit? GetDraft(ChatTurn t)
    {
        // A cache hit returns the stored value, including a stored null. A miss runs Detect once
        // and stores either a new editable copy or null.
        if (_drafts.TryGetValue(t, out var d)) return d;
        var det = Drafts.Detect(t.RawMarkdown);
        d = det is null ? null : new DraftEdit { Title = det.Title, Area = det.Area, Tipo = det.Tipo, Body = det.Body };
        _drafts[t] = d;
        return d;
    }

    /// <summary>
    /// Marks the draft as saving and re-renders, then saves the edited fields. The returned message
    /// becomes the status and the draft is marked saved. An exception only writes its message to
    /// the status. The finally block always clears Saving and re-renders.
    /// </summary>
    private async Task SaveDraft(DraftEdit d)
    {
        d.Saving = true;
        d.Status = "Salvataggio…";
        StateHasChanged();
        try
        {
            d.Status = await Drafts.SaveAsync(new NoteDraft
            {
                Title = d.Title, Area = d.Area, Tipo = d.Tipo, Body = d.Body,
            }, null, false);
            d.Saved = true;
        }
        catch (Exception ex) { d.Status = "Errore: " + ex.Message; }
        finally { d.Saving = false; StateHasChanged(); }
    }

    /// <summary>
    /// Session changes are handled through InvokeAsync, so re-rendering runs on the component's
    /// dispatcher whatever thread raised the event.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unhooks from the session so it stops re-rendering this component, and releases the reference
    /// held by the paste script.
    /// </summary>
    public void Dispose()
    {
        Session.Changed -= OnChanged;
        _imgRef?.Dispose();
    }
}
