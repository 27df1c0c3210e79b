/*
 * Runs a five-state setup wizard built by hand with RenderTreeBuilder: settings (data folder and
 * optional AI key), folder choice, triage preview, confirmation and result. The WizStep held in
 * _step picks which Render*Step method RenderWizard calls. Button handlers either move _step
 * forward or back, or run one of the async actions. GoTriage fills _preview from Ingest.Preview,
 * and both the triage and confirm views split _preview.Pdfs into the same three groups. RunImport
 * sends the chosen folder to Ingest.ImportAsync and keeps the result for the done view. _busy and
 * _error are shared by every step: _busy disables buttons while an action runs, and _error is
 * shown by the source and confirm views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenrelix.App.Services;
using Zenrelix.Engine.Ingestion;
using Zenrelix.Ui.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Zenrelix.App.Components.Pages;

/// <summary>
/// First-run setup: data folder and an optional AI provider key, then document
/// import with a triage and report step. Shown behind the edit gate.
/// </summary>
[Route("/init")]
public class InitWizard : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private WpfDialogService Dialogs { get; set; } = default!;
    [Inject] private IngestionService Ingest { get; set; } = default!;
    [Inject] private KbLoader Loader { get; set; } = default!;
    [Inject] private KbManager Kb { get; set; } = default!;
    [Inject] private AppConfig Config { get; set; } = default!;

    /// <summary>
    /// Done has no matching item in the header list, so on the last view no step is highlighted.
    /// </summary>
    private enum WizStep { Config, Source, Triage, Confirm, Done }
    /// <summary>
    /// The single piece of navigation state. Every view switch is a plain assignment to this field
    /// followed by the re-render that the event callback triggers.
    /// </summary>
    private WizStep _step = WizStep.Config;

    /// <summary>
    /// Holds the dropdown's current choice. It is written back to Config.AiProvider only by
    /// SaveKey, and only when a key is actually saved.
    /// </summary>
    private AiProvider _provider;
    /// <summary>
    /// Holds the key text typed but not yet saved. SaveKey clears it after storing it, so the input
    /// never echoes a stored key back.
    /// </summary>
    private string _key = "";
    /// <summary>
    /// Feedback line under the Save button, set by ChangeDataDir and SaveKey.
    /// </summary>
    private string _status = "";

    /// <summary>
    /// Stays null until a folder is picked. The "check documents" button stays disabled while it is
    /// null.
    /// </summary>
    private string? _sourceDir;
    /// <summary>
    /// The last triage result. It is read by both the triage and confirm views; null renders as
    /// empty lists and zero counts.
    /// </summary>
    private IngestionPreview? _preview;
    /// <summary>
    /// Bound to the confirm-step checkbox. RunImport still ANDs it with Ingest.LlmAvailable, so a
    /// stale true value has no effect.
    /// </summary>
    private bool _enrich;
    /// <summary>
    /// Set for the duration of GoTriage and RunImport. It disables the action and back buttons and
    /// switches the button labels.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Overwritten by each progress message from ImportAsync and shown only while _busy is set.
    /// </summary>
    private string _progress = "";
    private string? _error;
    private IngestionResult? _result;

    protected override void OnInitialized()
    {
        // Starts the dropdown on the saved provider and defaults enrichment to on only when an LLM
        // is already available.
        _provider = Config.AiProvider;
        _enrich = Ingest.LlmAvailable;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The whole wizard is passed to EditGate as its ChildContent, with Block set to true and
        // an explanatory label. Whether the content shows is decided by that component.
        builder.OpenComponent<EditGate>(0);
        builder.AddComponentParameter(1, "Block", true);
        builder.AddComponentParameter(2, "Label", "Per creare o aggiornare l'archivio serve la modalità modifica (sbloccala col lucchetto in alto).");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderWizard);
        builder.CloseComponent();
    }

    /// <summary>
    /// Only the item whose step equals _step gets the "--on" modifier. For example, with _step ==
    /// Triage, only "3 · Controllo" is highlighted.
    /// </summary>
    private string StepCls(WizStep s) => _step == s ? "wizard-step wizard-step--on" : "wizard-step";

    // ---- Layout ----

    private void RenderWizard(RenderTreeBuilder b)
    {
        // Exactly one Render*Step runs per render. Each uses its own fixed block of sequence
        // numbers, so Blazor's diff can tell the views apart when _step changes.
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "wizard");
        RenderHeader(b);
        switch (_step)
        {
            case WizStep.Config:
                RenderConfigStep(b);
                break;
            case WizStep.Source:
                RenderSourceStep(b);
                break;
            case WizStep.Triage:
                RenderTriageStep(b);
                break;
            case WizStep.Confirm:
                RenderConfirmStep(b);
                break;
            case WizStep.Done:
                RenderDoneStep(b);
                break;
        }
        b.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder b)
    {
        b.OpenElement(6, "header");
        b.AddAttribute(7, "class", "wizard-head");
        // The header block is static apart from the per-step classes, which are recomputed on
        // every render.
        b.AddMarkupContent(8, "<h1 class=\"wizard-title\">Prepara l'archivio dei documenti</h1>\n");
        b.OpenElement(9, "ol");
        b.AddAttribute(10, "class", "wizard-steps");
        b.AddAttribute(11, "aria-label", "Passi");
        // RenderStepItem uses seq, seq+1 and seq+2. That is why the items start at 12, 16, 20 and
        // 24, and the separators between them take 15, 19 and 23.
        RenderStepItem(b, 12, WizStep.Config, "1 · Impostazioni");
        b.AddMarkupContent(15, "\n");
        RenderStepItem(b, 16, WizStep.Source, "2 · Documenti");
        b.AddMarkupContent(19, "\n");
        RenderStepItem(b, 20, WizStep.Triage, "3 · Controllo");
        b.AddMarkupContent(23, "\n");
        RenderStepItem(b, 24, WizStep.Confirm, "4 · Fine");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderStepItem(RenderTreeBuilder b, int seq, WizStep step, string text)
    {
        // Uses three consecutive sequence numbers starting at seq. Callers must leave that range
        // free.
        b.OpenElement(seq, "li");
        b.AddAttribute(seq + 1, "class", StepCls(step));
        b.AddMarkupContent(seq + 2, text);
        b.CloseElement();
    }

    private void RenderModelAlert(RenderTreeBuilder b, int seq)
    {
        // Uses seq through seq+7. The callers pass 117 and 206, which is why the next sequence
        // numbers in those views are 125 and 214.
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", "wizard-precond");
        b.AddAttribute(seq + 2, "role", "alert");
        b.AddMarkupContent(seq + 3, "<strong>⚠ La ricerca per argomento non è ancora pronta.</strong>\n"
            + "Serve il componente di ricerca intelligente: l'app lo scarica al primo avvio. Senza, non puoi aggiungere documenti cercabili.\n");
        b.OpenElement(seq + 4, "button");
        b.AddAttribute(seq + 5, "class", "btn-secondary btn-sm");
        // The retry button only re-renders. The next render re-reads Ingest.ModelReady and drops
        // the alert once that returns true.
        b.AddAttribute(seq + 6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StateHasChanged));
        b.AddContent(seq + 7, "Riprova");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderConfigStep(RenderTreeBuilder b)
    {
        b.OpenElement(27, "section");
        b.AddAttribute(28, "class", "card wizard-card");
        b.AddMarkupContent(29, "<h2 class=\"card-h\">Dove tenere l'archivio (e assistente AI, facoltativo)</h2>\n");
        b.AddMarkupContent(30, "<p class=\"card-sub\">Scegli dove salvare l'archivio sul computer. Puoi anche collegare un assistente AI:\n"
            + "è facoltativo — senza, funziona tutto lo stesso. Con l'assistente l'app può proporre titolo e categoria\n"
            + "dei documenti e abilitare la chat.</p>\n");
        b.AddMarkupContent(31, "<label class=\"field-label\">Cartella dell'archivio</label>\n");
        b.OpenElement(32, "div");
        b.AddAttribute(33, "class", "field-actions");
        b.OpenElement(34, "code");
        b.AddAttribute(35, "class", "wizard-path");
        // Shows the path as Kb reports it, not the value held in Config.
        b.AddContent(36, Kb.DataDir);
        b.CloseElement();
        b.AddMarkupContent(37, "\n");
        b.OpenElement(38, "button");
        b.AddAttribute(39, "class", "btn-secondary btn-sm");
        // Opens the folder picker. While _busy is set the button is disabled.
        b.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeDataDir));
        b.AddAttribute(41, "disabled", _busy);
        b.AddMarkupContent(42, "Cambia cartella…");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(43, "\n");
        b.AddMarkupContent(44, "<label class=\"field-label\" style=\"margin-top:14px\">Assistente AI (facoltativo)</label>\n");

        b.OpenElement(45, "select");
        b.AddAttribute(46, "class", "field-input");
        // The usual manual two-way binding: the value is formatted from _provider, and the binder
        // parses the selected option back into the AiProvider enum. SetUpdatesAttributeName tells
        // the renderer that the change event updates "value".
        b.AddAttribute(47, "value", BindConverter.FormatValue(_provider));
        b.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder<AiProvider>(this, value => _provider = value, _provider));
        b.SetUpdatesAttributeName("value");
        foreach (var option in AiCatalog.Providers)
        {
            b.OpenElement(49, "option");
            b.AddAttribute(50, "value", option.Provider);
            b.AddContent(51, option.Label);
            b.CloseElement();
        }
        b.CloseElement();

        // Re-read on each render, so changing the dropdown immediately switches between the key
        // input and the "no key needed" hint.
        var info = AiCatalog.Info(_provider);
        if (info.NeedsKey)
        {
            b.OpenElement(52, "input");
            b.AddAttribute(53, "class", "field-input");
            b.AddAttribute(54, "type", "password");
            b.AddAttribute(55, "style", "margin-top:8px");
            // The placeholder only tells the user whether a key is already stored for this
            // provider; the stored key itself is never loaded into the field.
            b.AddAttribute(56, "placeholder", SecureKeyStore.Has(_provider) ? "•••••••• (già collegato)" : "incolla il codice di accesso (facoltativo)");
            b.AddAttribute(57, "value", BindConverter.FormatValue(_key));
            // A null value from the input is stored as an empty string, so _key is never null.
            b.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, value => _key = value ?? "", _key));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddMarkupContent(59, "\n");
            b.AddMarkupContent(60, "<p class=\"field-hint\">Il codice resta salvato in modo sicuro sul tuo computer. Puoi lasciare vuoto e proseguire.</p>");
        }
        else
        {
            b.OpenElement(61, "p");
            b.AddAttribute(62, "class", "field-hint");
            b.AddContent(63, "Questo assistente (");
            b.AddContent(64, info.Label);
            b.AddContent(65, ") non richiede un codice.");
            b.CloseElement();
        }

        b.OpenElement(66, "div");
        b.AddAttribute(67, "class", "field-actions");
        b.OpenElement(68, "button");
        b.AddAttribute(69, "class", "btn-secondary btn-sm");
        // Save is optional: "Avanti" below moves on without calling it. A key left typed but
        // unsaved is not persisted.
        b.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveKey));
        b.AddAttribute(71, "disabled", _busy);
        b.AddContent(72, "Salva");
        b.CloseElement();
        b.AddMarkupContent(73, "\n");
        b.OpenElement(74, "span");
        b.AddAttribute(75, "class", "field-status");
        b.AddContent(76, _status);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(77, "\n");

        b.OpenElement(78, "div");
        b.AddAttribute(79, "class", "wizard-nav");
        b.OpenElement(80, "button");
        b.AddAttribute(81, "class", "btn-primary");
        // The step advances with no validation. The data folder and AI settings are both optional
        // here.
        b.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _step = WizStep.Source));
        b.AddContent(83, "Avanti");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderSourceStep(RenderTreeBuilder b)
    {
        b.OpenElement(84, "section");
        b.AddAttribute(85, "class", "card wizard-card");
        b.AddMarkupContent(86, "<h2 class=\"card-h\">Scegli la cartella con i tuoi documenti</h2>\n");
        // The folder chosen here is what GoTriage and RunImport pass to the ingestion service.
        b.AddMarkupContent(87, "<p class=\"card-sub\">Indica una cartella che contiene già i tuoi documenti (PDF e note di testo). I file originali\n"
            + "non vengono toccati: l'app lavora su una copia.</p>\n");
        b.OpenElement(88, "div");
        b.AddAttribute(89, "class", "field-actions");
        b.OpenElement(90, "button");
        b.AddAttribute(91, "class", "btn-secondary");
        b.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickSource));
        b.AddAttribute(93, "disabled", _busy);
        b.AddMarkupContent(94, "Scegli cartella…");
        b.CloseElement();
        // The path appears only after a successful pick. Cancelling the dialog keeps the previous
        // value.
        if (_sourceDir != null)
        {
            b.OpenElement(95, "code");
            b.AddAttribute(96, "class", "wizard-path");
            b.AddContent(97, _sourceDir);
            b.CloseElement();
        }
        b.CloseElement();
        // Shows a failure from GoTriage: on error the step does not advance, so the message lands
        // on this view.
        if (_error != null)
        {
            b.OpenElement(98, "p");
            b.AddAttribute(99, "class", "kb-err");
            b.AddContent(100, _error);
            b.CloseElement();
        }
        b.OpenElement(101, "div");
        b.AddAttribute(102, "class", "wizard-nav");
        b.OpenElement(103, "button");
        b.AddAttribute(104, "class", "btn-secondary");
        b.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _step = WizStep.Config));
        b.AddContent(106, "Indietro");
        b.CloseElement();
        b.AddMarkupContent(107, "\n");
        b.OpenElement(108, "button");
        b.AddAttribute(109, "class", "btn-primary");
        b.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoTriage));
        // Disabled until a folder has been chosen and while a triage is running.
        b.AddAttribute(111, "disabled", _sourceDir == null || _busy);
        b.AddContent(112, _busy ? "Controllo…" : "Controlla i documenti");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderTriageStep(RenderTreeBuilder b)
    {
        // A null _preview gives empty collections, so every count below is zero and the page still
        // renders.
        IReadOnlyList<string> notes = _preview?.NoteRelativePaths ?? Array.Empty<string>();
        // The PDFs are split into three groups that do not overlap, and HasProxy takes priority
        // over HasText. Example: A(text), B(text + proxy), C(neither) go to withText, described
        // and noText, one each.
        var withText = _preview?.Pdfs.Where(t => t.HasText && !t.HasProxy).ToList() ?? new List<PdfTriage>();
        var described = _preview?.Pdfs.Where(t => t.HasProxy).ToList() ?? new List<PdfTriage>();
        var noText = _preview?.Pdfs.Where(t => !t.HasText && !t.HasProxy).ToList() ?? new List<PdfTriage>();
        // Notes, text PDFs and proxied PDFs count as searchable. Example: 2 notes plus the A/B/C
        // split above gives 2 + 1 + 1 = 4; C is left out.
        int searchable = notes.Count + withText.Count + described.Count;

        b.OpenElement(113, "section");
        b.AddAttribute(114, "class", "card wizard-card");
        b.AddMarkupContent(115, "<h2 class=\"card-h\">Cosa verrà aggiunto</h2>\n");
        b.AddMarkupContent(116, "<p class=\"card-sub\">Ecco cosa entrerà nell'archivio. Alle note aggiungiamo titolo e categoria in automatico.</p>");
        // The alert is informational here. Only the confirm step blocks on ModelReady.
        if (!Ingest.ModelReady)
            RenderModelAlert(b, 117);

        b.OpenElement(125, "div");
        b.AddAttribute(126, "class", "wizard-group");
        b.OpenElement(127, "h3");
        b.AddAttribute(128, "class", "wizard-h3");
        b.AddContent(129, "Saranno cercabili (");
        b.AddContent(130, searchable);
        b.AddContent(131, ")");
        b.CloseElement();
        // A zero count shows an empty-state message instead of an empty list.
        if (searchable == 0)
        {
            b.AddMarkupContent(132, "<p class=\"wizard-empty\">Nessun documento cercabile in questa cartella.</p>");
        }
        else
        {
            b.OpenElement(133, "ul");
            b.AddAttribute(134, "class", "wizard-list");
            // The three loops reuse fixed sequence numbers per iteration, which Blazor accepts for
            // elements repeated in a loop.
            foreach (var note in notes)
            {
                b.OpenElement(135, "li");
                b.OpenElement(136, "span");
                b.AddAttribute(137, "class", "wizard-li-name");
                b.AddContent(138, note);
                b.CloseElement();
                b.AddContent(139, " ");
                b.AddMarkupContent(140, "<span class=\"wizard-li-tag\">nota</span>");
                b.CloseElement();
            }
            foreach (var pdf in withText)
            {
                b.OpenElement(141, "li");
                b.OpenElement(142, "span");
                b.AddAttribute(143, "class", "wizard-li-name");
                b.AddContent(144, pdf.RelativePath);
                b.CloseElement();
                b.CloseElement();
            }
            foreach (var pdf in described)
            {
                b.OpenElement(145, "li");
                b.OpenElement(146, "span");
                b.AddAttribute(147, "class", "wizard-li-name");
                b.AddContent(148, pdf.RelativePath);
                b.CloseElement();
                b.AddContent(149, " ");
                b.AddMarkupContent(150, "<span class=\"wizard-li-note\">cercabile tramite la sua scheda</span>");
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();

        // The no-text group is rendered only when it has entries.
        if (noText.Count > 0)
        {
            b.OpenElement(151, "div");
            b.AddAttribute(152, "class", "wizard-group");
            b.OpenElement(153, "h3");
            b.AddAttribute(154, "class", "wizard-h3");
            b.AddMarkupContent(155, "Senza testo — solo consultabili (");
            b.AddContent(156, noText.Count);
            b.AddContent(157, ")");
            b.CloseElement();
            b.AddMarkupContent(158, "\n");
            b.AddMarkupContent(159, "<p class=\"wizard-hint\">Restano consultabili; alla fine ti aiuto a renderli cercabili con una breve descrizione.</p>\n");
            b.OpenElement(160, "ul");
            b.AddAttribute(161, "class", "wizard-list");
            foreach (var pdf in noText)
            {
                b.OpenElement(162, "li");
                b.OpenElement(163, "span");
                b.AddAttribute(164, "class", "wizard-li-name");
                b.AddContent(165, pdf.RelativePath);
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(166, "div");
        b.AddAttribute(167, "class", "wizard-nav");
        b.OpenElement(168, "button");
        b.AddAttribute(169, "class", "btn-secondary");
        b.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _step = WizStep.Source));
        b.AddContent(171, "Indietro");
        b.CloseElement();
        b.AddMarkupContent(172, "\n");
        b.OpenElement(173, "button");
        b.AddAttribute(174, "class", "btn-primary");
        // Advancing needs no extra check, because _preview was already set by GoTriage to reach
        // this view.
        b.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _step = WizStep.Confirm));
        b.AddContent(176, "Avanti");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderConfirmStep(RenderTreeBuilder b)
    {
        // Recounts the same three-way split as the triage view directly from _preview, so the two
        // views always agree.
        IReadOnlyList<PdfTriage> pdfs = _preview?.Pdfs ?? Array.Empty<PdfTriage>();
        int withText = pdfs.Count(t => t.HasText && !t.HasProxy);
        int described = pdfs.Count(t => t.HasProxy);
        int noText = pdfs.Count(t => !t.HasText && !t.HasProxy);

        b.OpenElement(177, "section");
        b.AddAttribute(178, "class", "card wizard-card");
        b.AddMarkupContent(179, "<h2 class=\"card-h\">Riepilogo</h2>\n");
        b.OpenElement(180, "ul");
        b.AddAttribute(181, "class", "wizard-summary");
        b.OpenElement(182, "li");
        // The number in this bullet counts PDFs with text only; notes are not included in it.
        b.AddContent(183, "Note di testo e PDF con testo leggibile: subito cercabili (");
        b.AddContent(184, withText);
        b.AddContent(185, " PDF).");
        b.CloseElement();
        b.AddMarkupContent(186, "\n");
        b.OpenElement(187, "li");
        b.AddContent(188, "Documenti senza testo: restano consultabili ma non cercabili per testo (");
        b.AddContent(189, noText);
        b.AddMarkupContent(190, "). Te li ricordo alla fine, così puoi descriverli e renderli cercabili.");
        b.CloseElement();
        b.AddMarkupContent(191, "\n");
        b.OpenElement(192, "li");
        b.AddMarkupContent(193, "Documenti già descritti con una scheda: si trovano cercando nella loro descrizione (");
        b.AddContent(194, described);
        b.AddContent(195, ").");
        b.CloseElement();
        b.CloseElement();

        // The enrichment checkbox is offered only when an LLM is available. Otherwise a hint says
        // titles and categories are filled in automatically.
        if (Ingest.LlmAvailable)
        {
            b.OpenElement(196, "label");
            b.AddAttribute(197, "class", "field-check");
            b.OpenElement(198, "input");
            b.AddAttribute(199, "type", "checkbox");
            // Checkbox binding uses "checked" as the updated attribute, parsing the new value back
            // into a bool.
            b.AddAttribute(200, "checked", BindConverter.FormatValue(_enrich));
            b.AddAttribute(201, "onchange", EventCallback.Factory.CreateBinder(this, value => _enrich = value, _enrich));
            b.SetUpdatesAttributeName("checked");
            b.CloseElement();
            b.AddMarkupContent(202, " Fai proporre titolo e categoria dall'assistente AI\n");
            b.CloseElement();
            b.AddMarkupContent(203, "\n");
            b.AddMarkupContent(204, "<p class=\"field-hint\">Facoltativo. Senza, l'app li compila comunque in automatico.</p>");
        }
        else
        {
            b.AddMarkupContent(205, "<p class=\"field-hint\">Nessun assistente collegato: titolo e categoria vengono compilati in automatico (va benissimo).</p>");
        }

        if (!Ingest.ModelReady)
            RenderModelAlert(b, 206);

        // The progress line exists only during an import; its text is replaced by each report from
        // RunImport.
        if (_busy)
        {
            b.OpenElement(214, "p");
            b.AddAttribute(215, "class", "field-status");
            b.AddContent(216, _progress);
            b.CloseElement();
        }
        // Shows the message from a failed or throwing RunImport. The step stays on Confirm so the
        // user can retry.
        if (_error != null)
        {
            b.OpenElement(217, "p");
            b.AddAttribute(218, "class", "kb-err");
            b.AddContent(219, _error);
            b.CloseElement();
        }

        b.OpenElement(220, "div");
        b.AddAttribute(221, "class", "wizard-nav");
        b.OpenElement(222, "button");
        b.AddAttribute(223, "class", "btn-secondary");
        b.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _step = WizStep.Triage));
        b.AddAttribute(225, "disabled", _busy);
        b.AddContent(226, "Indietro");
        b.CloseElement();
        b.AddMarkupContent(227, "\n");
        b.OpenElement(228, "button");
        b.AddAttribute(229, "class", "btn-primary");
        b.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunImport));
        // Import is blocked while busy and while the search model is not ready, which pairs with
        // the alert rendered above.
        b.AddAttribute(231, "disabled", _busy || !Ingest.ModelReady);
        b.AddContent(232, _busy ? "Aggiunta in corso…" : "Aggiungi all'archivio");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderDoneStep(RenderTreeBuilder b)
    {
        b.OpenElement(233, "section");
        b.AddAttribute(234, "class", "card wizard-card");
        b.AddMarkupContent(235, "<h2 class=\"card-h\">Fatto!</h2>\n");
        b.OpenElement(236, "p");
        b.AddAttribute(237, "class", "wizard-ok");
        b.AddMarkupContent(238, "✓ ");
        // A null _result renders an empty message instead of throwing.
        b.AddContent(239, _result?.Message);
        b.CloseElement();

        // The follow-up section for PDFs still needing a description appears only when the import
        // reported at least one.
        var todos = _result?.ProxyTodos;
        if (todos != null && todos.Count > 0)
        {
            b.OpenElement(240, "h3");
            b.AddAttribute(241, "class", "wizard-h3");
            b.AddContent(242, "Documenti da descrivere (");
            b.AddContent(243, todos.Count);
            b.AddContent(244, ")");
            b.CloseElement();
            b.AddMarkupContent(245, "\n");
            b.AddMarkupContent(246, "<p class=\"card-sub\">Questi disegni e scansioni non hanno testo cercabile. Per trovarli con la ricerca, scrivi una breve\n"
                + "scheda di descrizione per ciascuno. Parti dal modello già pronto, oppure copia il testo e fallo scrivere a un assistente AI a tua scelta.</p>");
            foreach (var todo in todos)
            {
                b.OpenElement(247, "details");
                b.AddAttribute(248, "class", "wizard-todo");
                b.OpenElement(249, "summary");
                b.AddContent(250, todo.PdfRelativePath);
                b.CloseElement();
                b.AddMarkupContent(251, "\n");
                b.OpenElement(252, "div");
                b.AddAttribute(253, "class", "wizard-todo-body");
                b.OpenElement(254, "div");
                b.AddAttribute(255, "class", "field-actions");
                b.OpenElement(256, "button");
                b.AddAttribute(257, "class", "btn-secondary btn-sm");
                // The scaffold and the prompt are copied through Copy. Any clipboard failure is
                // silent.
                b.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(todo.Scaffold)));
                b.AddContent(259, "Copia il modello di scheda (");
                b.AddContent(260, todo.TwinMdName);
                b.AddContent(261, ")");
                b.CloseElement();
                b.AddMarkupContent(262, "\n");
                b.OpenElement(263, "button");
                b.AddAttribute(264, "class", "btn-secondary btn-sm");
                b.AddAttribute(265, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(todo.PortablePrompt)));
                b.AddContent(266, "Copia il testo per l'assistente AI");
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(267, "\n");
                b.OpenElement(268, "pre");
                b.AddAttribute(269, "class", "wizard-pre");
                b.AddContent(270, todo.PortablePrompt);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
        }

        b.OpenElement(271, "div");
        b.AddAttribute(272, "class", "wizard-nav");
        b.OpenElement(273, "button");
        b.AddAttribute(274, "class", "btn-secondary");
        // Restart goes back to the first step but keeps the provider, key text and enrichment
        // choice.
        b.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Restart));
        b.AddContent(276, "Aggiungi un'altra cartella");
        b.CloseElement();
        b.AddMarkupContent(277, "\n");
        b.OpenElement(278, "button");
        b.AddAttribute(279, "class", "btn-primary");
        // A relative URI, resolved by NavigationManager against the app's base address.
        b.AddAttribute(280, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("search")));
        b.AddContent(281, "Vai alla ricerca");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    // ---- Config step ----

    private async Task ChangeDataDir()
    {
        // A null result means the dialog was cancelled, and nothing changes.
        var dir = await Dialogs.PickFolderAsync("Scegli la cartella dati della KB");
        if (dir == null)
            return;
        // The new folder is saved to Config before Kb.ReindexAsync runs. The status line is set
        // only after the reindex finishes.
        Config.DataDir = dir;
        Config.Save();
        await Kb.ReindexAsync();
        _status = "Cartella dell'archivio aggiornata.";
    }

    private void SaveKey()
    {
        // Stores a key only when the provider needs one and the text is not blank. Otherwise only
        // the status message changes, and Config is left as it was.
        var info = AiCatalog.Info(_provider);
        if (info.NeedsKey && !string.IsNullOrWhiteSpace(_key))
        {
            // The key is trimmed before storing, then cleared from the field. The provider becomes
            // the configured one, and a default model is filled in only if none is set yet.
            SecureKeyStore.Save(_provider, _key.Trim());
            _key = "";
            Config.AiProvider = _provider;
            if (string.IsNullOrWhiteSpace(Config.AiModel))
                Config.AiModel = AiCatalog.DefaultModel(_provider);
            Config.Save();
            _status = $"Assistente {info.Label} collegato.";
        }
        else
        {
            _status = info.NeedsKey ? "Nessun assistente collegato: si prosegue comunque." : "Questo assistente non richiede un codice.";
        }
        // Recomputed after any save attempt, so the confirm-step checkbox default reflects the
        // newly connected provider.
        _enrich = Ingest.LlmAvailable;
    }

    // ---- Source + triage ----

    private async Task PickSource()
    {
        // Picking a folder clears any earlier triage error but keeps the old _preview. GoTriage
        // replaces it before Triage can be shown.
        var dir = await Dialogs.PickFolderAsync("Scegli la cartella di documentazione");
        if (dir == null)
            return;
        _sourceDir = dir;
        _error = null;
    }

    private async Task GoTriage()
    {
        // A guard only; the button is already disabled while _sourceDir is null.
        if (_sourceDir == null)
            return;
        _busy = true;
        _error = null;
        // Re-renders before the await so the button shows "Controllo…" and is disabled while the
        // preview runs.
        StateHasChanged();
        try
        {
            // Task.Run moves the synchronous Preview call onto the thread pool, so the UI can keep
            // rendering meanwhile. The step advances only if it returns without throwing.
            _preview = await Task.Run(() => Ingest.Preview(_sourceDir));
            _step = WizStep.Triage;
        }
        catch (Exception ex)
        {
            // Only the exception message is kept, and it is shown on the Source view.
            _error = ex.Message;
        }
        finally
        {
            // The busy flag is cleared on both success and failure, and the view is re-rendered.
            _busy = false;
            StateHasChanged();
        }
    }

    // ---- Confirm + import ----

    private async Task RunImport()
    {
        // Clears the previous error and sets an initial progress text, then renders once so the
        // busy state shows before the import starts.
        _busy = true;
        _error = null;
        _progress = "Preparazione…";
        StateHasChanged();
        try
        {
            // Each report overwrites _progress. InvokeAsync sends the re-render through the
            // component's dispatcher, whatever thread the Progress callback runs on.
            var prog = new Progress<string>(m => { _progress = m; InvokeAsync(StateHasChanged); });
            // The null-forgiving operator relies on the flow: Confirm is reached only after
            // GoTriage, which returns early when _sourceDir is null. Enrichment is requested only
            // if it is both chosen and still available.
            var req = new IngestionRequest(_sourceDir!, _enrich && Ingest.LlmAvailable);
            var result = await Ingest.ImportAsync(req, prog);
            // The result is kept even when it reports failure. Only Success moves to Done; every
            // other outcome shows its message as _error.
            _result = result;
            if (result.Success)
                _step = WizStep.Done;
            else if (result.Outcome == IngestionOutcome.PreconditionModelMissing)
                _error = result.Message;
            else
                _error = result.Message;
        }
        catch (Exception ex)
        {
            // An exception leaves the wizard on Confirm with the message shown.
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Returns to the first step and drops the folder, preview, result and error so a new folder
    /// can be imported. _status and _progress keep their last text.
    /// </summary>
    private void Restart()
    {
        _step = WizStep.Config;
        _sourceDir = null;
        _preview = null;
        _result = null;
        _error = null;
    }

    private async Task Copy(string text)
    {
        // Writes to the browser clipboard through JS interop. Any failure is swallowed, so the
        // user gets no feedback either way.
        try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", text); }
        catch { /* clipboard unavailable */ }
    }
}
