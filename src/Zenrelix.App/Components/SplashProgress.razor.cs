/*
 * Draws a splash-screen progress block built only from its parameters, with no state of its own.
 * When Determinate is true it shows a percentage and a bar filled to that width. When it is false
 * the track gets an indeterminate class instead. A meta line holding the count and/or the file
 * name, and a hint paragraph, are rendered only when those strings are non-empty.
 */
namespace Zenrelix.App.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>Barra di progresso della schermata di avvio: determinata con percentuale,
/// indeterminata altrimenti. Fase, conteggio e file in corso sono passati dal chiamante.</summary>
public class SplashProgress : ComponentBase
{
    /// <summary>Avanzamento misurato: barra fino al valore, niente animazione scorrevole.</summary>
    [Parameter] public bool Determinate { get; set; }
    /// <summary>0–100 quando <see cref="Determinate"/> è vero; ignorato altrimenti.</summary>
    [Parameter] public int Percent { get; set; }
    /// <summary>
    /// Phase is always rendered in the header, even when it is empty.
    /// </summary>
    [Parameter] public string Phase { get; set; } = "";
    /// <summary>Es. "2/13" — null o vuoto per non mostrarlo.</summary>
    [Parameter] public string? Count { get; set; }
    /// <summary>Nome del file corrente (null o vuoto per non mostrarlo).</summary>
    [Parameter] public string? File { get; set; }
    /// <summary>Sottotitolo sotto la barra.</summary>
    [Parameter] public string? Hint { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "splash-progress");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "splash-progress-head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "splash-phase");
        builder.AddContent(6, Phase);
        builder.CloseElement();
        // The number and the % unit appear only in determinate mode, so Percent is not shown
        // otherwise.
        if (Determinate)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "splash-pct");
            builder.AddContent(9, Percent);
            builder.AddMarkupContent(10, "<span class=\"splash-pct-unit\">%</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n\n    ");

        builder.OpenElement(12, "div");
        // In determinate mode the class becomes "splash-track " with a trailing space. Otherwise
        // it is "splash-track is-indeterminate".
        builder.AddAttribute(13, "class", "splash-track " + (Determinate ? null : "is-indeterminate"));
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "splash-bar");
        // A null value makes Blazor omit the style attribute, so an indeterminate bar has no
        // inline width. Percent is not clamped: 40 gives width:40%, and out-of-range values pass
        // through unchanged.
        builder.AddAttribute(16, "style", Determinate ? $"width:{Percent}%" : null);
        builder.CloseElement();
        builder.CloseElement();

        bool hasCount = !string.IsNullOrEmpty(Count);
        bool hasFile = !string.IsNullOrEmpty(File);
        // The meta line is emitted only when at least one part exists. The separator appears only
        // when both do: Count "2/13" with File "a.md" renders as 2/13 · «a.md».
        if (hasCount || hasFile)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "splash-meta");
            if (hasCount)
            {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "splash-meta-count");
                builder.AddContent(21, Count);
                builder.CloseElement();
            }
            if (hasCount && hasFile)
                builder.AddMarkupContent(22, "<span class=\"splash-meta-sep\">·</span>");
            if (hasFile)
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "splash-meta-file");
                builder.AddMarkupContent(25, "«");
                builder.AddContent(26, File);
                builder.AddMarkupContent(27, "»");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // A null or empty Hint renders no paragraph at all.
        if (!string.IsNullOrEmpty(Hint))
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "splash-hint");
            builder.AddContent(30, Hint);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
