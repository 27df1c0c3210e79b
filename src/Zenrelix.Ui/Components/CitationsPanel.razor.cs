using Zenrelix.Engine.Ai;
using Zenrelix.Engine.Rendering;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zenrelix.Ui.Components;

/// <summary>Le fonti citate da un ragionamento della panchina: le «⁂ Fonti» del summary IA,
/// le stesse DANTE DOC di una risposta della chat. Ogni fonte è un bottone
/// sobrio (numero, titolo, provenienza), non un link: aprirla spetta al pannello,
/// non alla pagina. Qui nessun margine proprio. Apertura ed evidenziazione le decide chi
/// lo tiene acceso, qui solo l’evento.</summary>
public class CitationsPanel : ComponentBase
{
    /// <summary>
    /// Defaults to an empty list so the header can always read Count; a null set by the parent
    /// would throw on render.
    /// </summary>
    [Parameter] public IReadOnlyList<Citation> Citations { get; set; } = Array.Empty<Citation>();

    /// <summary>Chiamato con la fonte scelta: il componente non sa del pannello tavola né del
    /// suo libro, non può aprirla da solo.</summary>
    [Parameter] public EventCallback<Citation> OnOpen { get; set; }

    [Inject] private IKbFileUrlProvider Urls { get; set; }
    [Inject] private KbImageIndex Images { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "details");
        builder.AddAttribute(1, "class", "sources");
        builder.OpenElement(2, "summary");
        builder.AddAttribute(3, "class", "sources-head");
        builder.AddContent(4, Citations.Count);
        builder.AddContent(5, " ");
        builder.AddContent(6, Citations.Count == 1 ? "fonte consultata" : "fonti consultate");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "sources-list");
        {
            foreach (var c in Citations)
            {
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "class", "source");
                // Each button captures its own citation c, so the click hands back exactly the
                // source shown, never the last one of the loop.
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(c)));
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "source-n");
                builder.AddContent(15, c.Number);
                builder.CloseElement();
                // A thumbnail is looked up only for sources without a Url; web sources never get
                // an image, even if an image exists for their slug.
                string image = string.IsNullOrEmpty(c.Url)
                               ? Images.ImageForNote(c.Slug)
                               : null; // la thumbnail è una scelta che solo il libro conserva, mai inventata né cercata lontano
                // No image element is emitted when the index has nothing for the note, so the row
                // keeps only number and text.
                if (image != null)
                {
                    builder.OpenElement(16, "img");
                    builder.AddAttribute(17, "class", "source-thumb");
                    // The image path is escaped before being turned into a file URL, so spaces or
                    // reserved characters in the file name do not break the src.
                    builder.AddAttribute(18, "src", Urls.ToFileUrl(KbFileUrls.EscapePath(image)));
                    builder.AddAttribute(19, "alt", c.Title);
                    builder.AddAttribute(20, "loading", "lazy");
                    builder.AddAttribute(21, "decoding", "async");
                    builder.CloseElement();
                }

                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "source-text");
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "source-title");
                builder.AddContent(26, c.Title);
                builder.CloseElement();
                // Only one provenance line is shown, in this priority: web host, then page number,
                // then heading. A web source with a page shows only its host.
                if (!string.IsNullOrEmpty(c.Url))
                {
                    builder.OpenElement(27, "span");
                    builder.AddAttribute(28, "class", "source-heading");
                    builder.AddMarkupContent(29, "🌐 ");
                    builder.AddContent(30, HostOf(c.Url));
                    builder.CloseElement();
                }
                else if (c.Page > 0)
                {
                    builder.OpenElement(31, "span");
                    builder.AddAttribute(32, "class", "source-heading");
                    builder.AddContent(33, "pag. ");
                    builder.AddContent(34, c.Page);
                    builder.CloseElement();
                }
                else if (!string.IsNullOrEmpty(c.Heading))
                {
                    builder.OpenElement(35, "span");
                    builder.AddAttribute(36, "class", "source-heading");
                    builder.AddContent(37, c.Heading);
                    builder.CloseElement();
                }

                builder.CloseElement();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Il dominio di una fonte di rete, che è tutto quanto ne mostra. Un Url non
    /// analizzabile torna com’è.</summary>
    private static string HostOf(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
}
