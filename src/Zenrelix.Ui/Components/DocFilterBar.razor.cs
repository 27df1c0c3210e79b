/*
 * Renders a title search box and a row of type pills, but keeps no filter state of its own. Each
 * edit goes back to the parent through TitleChanged or ActiveChanged, and only shows up once the
 * parent passes the new value back in through Title or Active. Typing sends the current text,
 * while the clear button and «Tutti» send empty values. The pill row appears only when Types has
 * at least one entry.
 */
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zenrelix.Ui.Components;

/// <summary>La barra del filtro titolo·tipo sopra la sidebar di navigazione, usata due volte: sulla
/// pagina dei documenti («Notebook») e su quella delle risorse web («Web»). Più tipi possono essere
/// attivi insieme: cliccare un tipo attivo lo spegne, «Tutti» li spegne tutti.</summary>
public class DocFilterBar : ComponentBase
{
    /// <summary>Le pillole di tipo da mostrare.</summary>
    [Parameter] public IReadOnlyList<DocTypeChip> Types { get; set; } = Array.Empty<DocTypeChip>();

    /// <summary>Il titolo cercato.</summary>
    [Parameter] public string Title { get; set; } = "";
    /// <summary>
    /// Raised on every input event, so the parent hears each keystroke rather than only the final
    /// text.
    /// </summary>
    [Parameter] public EventCallback<string> TitleChanged { get; set; }

    /// <summary>Le pillole di tipo attive (vuoto = tutti).</summary>
    [Parameter] public IReadOnlySet<string> Active { get; set; } = new HashSet<string>();
    /// <summary>
    /// Receives a new set on every change, never the Active instance itself.
    /// </summary>
    [Parameter] public EventCallback<IReadOnlySet<string>> ActiveChanged { get; set; }

    /// <summary>Il segnaposto del campo titolo, diverso per le due pagine.</summary>
    [Parameter] public string Placeholder { get; set; } = "Filtra per titolo…";

    /// <summary>
    /// A null input value becomes the empty string, so the parent never receives null.
    /// </summary>
    private Task OnTitleInput(ChangeEventArgs e) => TitleChanged.InvokeAsync(e.Value?.ToString() ?? "");
    private Task ClearTitle() => TitleChanged.InvokeAsync("");

    private Task Toggle(string key)
    {
        // Works on a copy so Active is left untouched and the parent gets a distinct set to store.
        var next = new HashSet<string>(Active);
        // Add fails only when the key is already present, so the same call switches it off. With
        // Active {pdf}, Toggle("pdf") sends {} and Toggle("pptx") sends {pdf, pptx}.
        if (!next.Add(key))
            next.Remove(key);
        return ActiveChanged.InvokeAsync(next);
    }

    /// <summary>
    /// An empty set means no type filter, which is also what marks «Tutti» as active.
    /// </summary>
    private Task Reset() => ActiveChanged.InvokeAsync(new HashSet<string>());

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "docfilter");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "docfilter-search");
        builder.AddMarkupContent(4,
            "<span class=\"docfilter-ico\" aria-hidden=\"true\">⌕</span>\n        ");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "class", "docfilter-input");
        builder.AddAttribute(7, "type", "text");
        builder.AddAttribute(8, "placeholder", Placeholder);
        builder.AddAttribute(9, "value", Title);
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTitleInput));
        builder.CloseElement();
        // The clear button exists only while there is text to clear.
        if (!string.IsNullOrEmpty(Title))
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "docfilter-clear");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "title", "Pulisci");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearTitle));
            builder.AddMarkupContent(16, "×");
            builder.CloseElement();
        }

        builder.CloseElement();
        if (Types.Count > 0)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "docfilter-types");
            builder.OpenElement(19, "button");
            // «Tutti» is active exactly when no type is selected, matching the empty-set rule in
            // Reset.
            builder.AddAttribute(20, "class", "pill " + (Active.Count == 0 ? "active" : ""));
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            builder.AddContent(23, "Tutti");
            builder.CloseElement();
            foreach (var t in Types)
            {
                builder.OpenElement(24, "button");
                // A pill counts as active by its Key, the same value Toggle adds and removes, not
                // by its Label.
                builder.AddAttribute(25, "class", "pill docfilter-pill " + (Active.Contains(t.Key) ? "active" : ""));
                builder.AddAttribute(26, "type", "button");
                // Each pill's lambda captures its own t from the foreach, so a click toggles that
                // pill's key.
                builder.AddAttribute(27, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(t.Key)));
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "docfilter-pill-ico");
                builder.AddAttribute(30, "aria-hidden", "true");
                builder.AddContent(31, t.Icon);
                builder.CloseElement();
                builder.AddContent(32, t.Label);
                builder.AddMarkupContent(33, "\n                    ");
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "docfilter-pill-n");
                builder.AddContent(36, t.Count);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
