/*
 * Renders the statistics page directly into a RenderTreeBuilder. The output is a wrapper div
 * holding an EditGate, whose child content is three cards: knowledge base composition, AI token
 * usage and package integrity. Document counts are recomputed on every property access from the
 * documents exposed by the injected KbLoader. KbManager supplies installed packages, the data
 * folder and the integrity comparison, and TelemetryStore supplies the usage figures. Nothing is
 * cached, so each render queries the services again and reruns the LINQ groupings.
 */
using Zenrelix.App.Services;
using Zenrelix.Ui.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Zenrelix.App.Components.Pages;

/// <summary>Statistiche della knowledge base: conteggi, distribuzione, origine package.</summary>
[Route("/stats")]
public class Stats : ComponentBase
{
    [Inject] private TelemetryStore Tele { get; set; } = null!;
    [Inject] private KbManager Kb { get; set; } = null!;
    [Inject] private KbLoader Loader { get; set; } = null!;
    /// <summary>
    /// When no knowledge base is loaded, Loader.Kb is null and an empty list is used instead, so
    /// every count is zero and both groupings produce no rows.
    /// </summary>
    private IReadOnlyList<Zenrelix.Engine.Content.KbDocument> Docs =>
        Loader.Kb?.Documents ?? [];
    private int Total => Docs.Count;
    /// <summary>
    /// Each of these properties enumerates Docs again. Notes is the remainder after manuals: for
    /// example, 40 documents with 12 manuals gives 28 notes.
    /// </summary>
    private int Manuals => Docs.Count(d => d.IsManual);
    private int Notes => Total - Manuals;
    /// <summary>
    /// Blank or whitespace areas are grouped under "Altro". Grouping ignores case, so "Rete" and
    /// "rete" form one row. Rows are sorted by count descending, and because the sort is stable,
    /// ties keep their first-appearance order. The query is lazy and runs only when RenderColumn
    /// enumerates it.
    /// </summary>
    private IEnumerable<(string Area, int N)> ByArea =>
        Docs.GroupBy(d => string.IsNullOrWhiteSpace(d.Area) ? "Altro" : d.Area,
                StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Count()))
            .OrderByDescending(x => x.Item2);
    /// <summary>
    /// Same grouping as ByArea, except that documents with a blank Tipo are counted under "—".
    /// </summary>
    private IEnumerable<(string Tipo, int N)> ByTipo =>
        Docs.GroupBy(d => string.IsNullOrWhiteSpace(d.Tipo) ? "—" : d.Tipo,
                StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Count()))
            .OrderByDescending(x => x.Item2);

    /// <summary>
    /// The three cards are not emitted directly. They are handed to EditGate as ChildContent
    /// together with Block and Label, so EditGate decides how they appear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings");
        builder.AddMarkupContent(2, "<h1 class=\"settings-title\">Statistiche</h1>");
        builder.OpenComponent<EditGate>(3);
        builder.AddComponentParameter(4, "Block", true);
        builder.AddComponentParameter(5, "Label", "Le statistiche richiedono la modalità modifica.");
        // The cast turns the RenderContent method group into a RenderFragment delegate, which
        // works because RenderContent has the matching void(RenderTreeBuilder) signature.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The call order here sets the order of the cards on the page.
    /// </summary>
    private void RenderContent(RenderTreeBuilder b)
    {
        RenderComposition(b);
        RenderUsage(b);
        RenderIntegrity(b);
    }

    /// <summary>Conteggi dei documenti, package installati e distribuzione per area/tipo.</summary>
    private void RenderComposition(RenderTreeBuilder b)
    {
        b.OpenElement(10, "section");
        b.AddAttribute(11, "class", "card");
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "card-head");
        b.AddMarkupContent(14, "<h2 class=\"card-h\">Composizione knowledge base</h2>");
        // Each package is shown as "name vVersion", joined with " · ". A trailing separator is
        // added only when at least one package exists. For example, one package "base" at "1.0"
        // with 40 documents gives "base v1.0 · 40 documenti (28 note, 12 manuali) · semantica:
        // attiva".
        var packages = Kb.InstalledPackages;
        b.OpenElement(15, "p");
        b.AddAttribute(16, "class", "card-sub");
        if (packages.Count > 0)
        {
            b.AddContent(17, string.Join(" · ", packages.Select(p => $"{p.KbName} v{p.Version}")));
            b.AddContent(18, " · ");
        }
        b.AddContent(19, $"{Total} documenti ({Notes} note, {Manuals} manuali) · semantica: ");
        // When no knowledge base is loaded, semantics is reported as "non attiva".
        b.AddContent(20, (Loader.Kb?.SemanticAvailable ?? false) ? "attiva" : "non attiva");
        b.CloseElement();
        // This closes the paragraph and the card-head div; the section stays open until the
        // data-folder line is added.
        b.CloseElement();

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "stats-grid");
        // Both columns share RenderColumn, so area and type rows get identical markup.
        RenderColumn(b, "Per area", ByArea);
        RenderColumn(b, "Per tipo", ByTipo);
        b.CloseElement();

        b.OpenElement(23, "div");
        b.AddAttribute(24, "class", "kb-sub");
        b.AddAttribute(25, "style", "margin-top:14px");
        b.AddContent(26, "Cartella dati: ");
        b.OpenElement(27, "code");
        b.AddContent(28, Kb.DataDir);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>Consumo di token AI: oggi, totale, per modello e richieste recenti.</summary>
    private void RenderUsage(RenderTreeBuilder b)
    {
        b.OpenElement(30, "section");
        b.AddAttribute(31, "class", "card");
        b.AddMarkupContent(32, "<div class=\"card-head\"><h2 class=\"card-h\">Consumo AI</h2>"
            + "<p class=\"card-sub\">Token registrati quando il provider li fornisce.</p></div>");
        // The daily figure passes local midnight converted to UTC, while null requests the
        // all-time figure. Totals is queried twice per render.
        var today = Tele.Totals(DateTime.Today.ToUniversalTime());
        var total = Tele.Totals(null);
        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "usage-cards");
        RenderUsageBox(b, "Oggi", today);
        RenderUsageBox(b, "Totale", total);
        b.CloseElement();

        var byModel = Tele.ByModel();
        // If no per-model usage exists, both tables are skipped, including the recent list, and
        // only the placeholder sentence is shown.
        if (byModel.Count > 0)
        {
            b.AddMarkupContent(35, "<div class=\"stat-h\" style=\"margin-top:18px\">Per modello</div>");
            b.OpenElement(36, "table");
            b.AddAttribute(37, "class", "usage-table");
            b.AddMarkupContent(38, "<thead><tr><th>Provider</th><th>Modello</th><th>Richieste</th>"
                + "<th>Token in</th><th>Token out</th></tr></thead>");
            b.OpenElement(39, "tbody");
            foreach (var s in byModel)
            {
                b.OpenElement(40, "tr");
                RenderCell(b, s.Provider);
                RenderCell(b, s.Model);
                RenderCell(b, s.Requests);
                RenderCell(b, s.InTokens);
                RenderCell(b, s.OutTokens);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(41, "<div class=\"stat-h\" style=\"margin-top:18px\">Recenti</div>");
            b.OpenElement(42, "table");
            b.AddAttribute(43, "class", "usage-table");
            b.AddMarkupContent(44, "<thead><tr><th>Quando</th><th>Modello</th><th>In</th><th>Out</th></tr></thead>");
            b.OpenElement(45, "tbody");
            // Shows at most the 15 entries returned by Recent(15). Stored UTC times are converted
            // to local time and formatted with the current culture's month abbreviation, for
            // example "5 Mar 09:30".
            foreach (var v in Tele.Recent(15))
            {
                b.OpenElement(46, "tr");
                RenderCell(b, v.Utc.ToLocalTime().ToString("d MMM HH:mm"));
                RenderCell(b, $"{v.Provider} · {v.Model}");
                RenderCell(b, v.InTokens);
                RenderCell(b, v.OutTokens);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(47, "<p class=\"kb-sub\">Nessun consumo registrato finora.</p>");
        }
        b.CloseElement();
    }

    /// <summary>Confronto tra i file del package installato e lo stato locale.</summary>
    private void RenderIntegrity(RenderTreeBuilder b)
    {
        b.OpenElement(50, "section");
        b.AddAttribute(51, "class", "card");
        b.OpenElement(52, "div");
        b.AddAttribute(53, "class", "card-head");
        b.AddMarkupContent(54, "<h2 class=\"card-h\">Integrità KB</h2>");
        // Integrity() is called once per render, and that one result feeds the summary line and
        // all three file lists.
        var integrity = Kb.Integrity();
        b.OpenElement(55, "p");
        b.AddAttribute(56, "class", "card-sub");
        b.AddContent(57, $"{integrity.PackageVersion} package · {integrity.Local.Count} file locali · "
            + $"{integrity.Modified.Count} modificati · {integrity.Missing.Count} mancanti");
        b.CloseElement();
        b.CloseElement();

        // The "no anomalies" message depends only on the modified and missing files. Locally added
        // files are not treated as anomalies and are listed separately below either branch.
        if (integrity.Modified.Count == 0 && integrity.Missing.Count == 0)
        {
            b.AddMarkupContent(58, "<p class=\"kb-sub\">Nessuna anomalia: i file del package corrispondono allo stato installato.</p>");
        }
        else
        {
            if (integrity.Modified.Count > 0)
            {
                b.AddMarkupContent(59, "<div class=\"stat-h\" style=\"margin-top:6px\">File del package modificati localmente</div>");
                RenderFileRows(b, integrity.Modified, "modificato");
            }
            if (integrity.Missing.Count > 0)
            {
                b.AddMarkupContent(60, "<div class=\"stat-h\" style=\"margin-top:14px\">File del package mancanti</div>");
                RenderFileRows(b, integrity.Missing, "mancante");
            }
        }

        // The heading is built from an element plus AddContent rather than static markup because
        // it embeds the current count of local files.
        if (integrity.Local.Count > 0)
        {
            b.OpenElement(61, "div");
            b.AddAttribute(62, "class", "stat-h");
            b.AddAttribute(63, "style", "margin-top:14px");
            b.AddContent(64, $"Aggiunti localmente ({integrity.Local.Count})");
            b.CloseElement();
            RenderFileRows(b, integrity.Local, "locale");
        }
        b.CloseElement();
    }

    /// <summary>
    /// Emits a titled column with one stat-row per tuple, turning each count into text with
    /// ToString.
    /// </summary>
    private static void RenderColumn(RenderTreeBuilder b, string title, IEnumerable<(string Label, int N)> rows)
    {
        b.OpenElement(100, "div");
        b.AddAttribute(101, "class", "stat-col");
        b.OpenElement(102, "div");
        b.AddAttribute(103, "class", "stat-h");
        b.AddContent(104, title);
        b.CloseElement();
        foreach (var (label, n) in rows)
            RenderStatRow(b, label, n.ToString());
        b.CloseElement();
    }

    /// <summary>
    /// Each file name becomes a row whose right-hand value is the fixed state word, such as
    /// "modificato" or "mancante".
    /// </summary>
    private static void RenderFileRows(RenderTreeBuilder b, IEnumerable<string> files, string state)
    {
        foreach (var file in files)
            RenderStatRow(b, file, state);
    }

    /// <summary>
    /// This is the shared two-span row layout used by both the count columns and the file lists.
    /// Loops reuse the same sequence numbers for each row.
    /// </summary>
    private static void RenderStatRow(RenderTreeBuilder b, string label, string value)
    {
        b.OpenElement(110, "div");
        b.AddAttribute(111, "class", "stat-row");
        b.OpenElement(112, "span");
        b.AddContent(113, label);
        b.CloseElement();
        b.OpenElement(114, "span");
        b.AddAttribute(115, "class", "stat-n");
        b.AddContent(116, value);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Produces one summary box showing the request count and the input/output token counts from a
    /// UsageTotals value.
    /// </summary>
    private static void RenderUsageBox(RenderTreeBuilder b, string label, UsageTotals totals)
    {
        b.OpenElement(120, "div");
        b.AddAttribute(121, "class", "usage-box");
        b.OpenElement(122, "div");
        b.AddAttribute(123, "class", "usage-label");
        b.AddContent(124, label);
        b.CloseElement();
        b.OpenElement(125, "div");
        b.AddAttribute(126, "class", "usage-big");
        b.AddContent(127, $"{totals.Requests} richieste");
        b.CloseElement();
        b.OpenElement(128, "div");
        b.AddAttribute(129, "class", "usage-sub");
        b.AddContent(130, $"↓ {totals.InTokens} in · ↑ {totals.OutTokens} out");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Because the value is taken as object?, numeric counts and strings go through the same
    /// AddContent call and are rendered as text.
    /// </summary>
    private static void RenderCell(RenderTreeBuilder b, object? value)
    {
        b.OpenElement(140, "td");
        b.AddContent(141, value);
        b.CloseElement();
    }
}
