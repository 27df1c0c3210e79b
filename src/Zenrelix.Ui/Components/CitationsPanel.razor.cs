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

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "details");
        __builder.AddAttribute(1, "class", "sources");
        __builder.OpenElement(2, "summary");
        __builder.AddAttribute(3, "class", "sources-head");
        __builder.AddContent(4, Citations.Count);
        __builder.AddContent(5, " ");
        __builder.AddContent(6, Citations.Count == 1 ? "fonte consultata" : "fonti consultate");
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\r\n    ");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "sources-list");
        {
            foreach (var c in Citations)
            {
                __builder.OpenElement(10, "button");
                __builder.AddAttribute(11, "class", "source");
                // Each button captures its own citation c, so the click hands back exactly the
                // source shown, never the last one of the loop.
                __builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(c)));
                __builder.OpenElement(13, "span");
                __builder.AddAttribute(14, "class", "source-n");
                __builder.AddContent(15, c.Number);
                __builder.CloseElement();
                // A thumbnail is looked up only for sources without a Url; web sources never get
                // an image, even if an image exists for their slug.
                string image = string.IsNullOrEmpty(c.Url)
                               ? Images.ImageForNote(c.Slug)
                               : null; // la thumbnail è una scelta che solo il libro conserva, mai inventata né cercata lontano
                // No image element is emitted when the index has nothing for the note, so the row
                // keeps only number and text.
                if (image != null)
                {
                    __builder.OpenElement(16, "img");
                    __builder.AddAttribute(17, "class", "source-thumb");
                    // The image path is escaped before being turned into a file URL, so spaces or
                    // reserved characters in the file name do not break the src.
                    __builder.AddAttribute(18, "src", Urls.ToFileUrl(KbFileUrls.EscapePath(image)));
                    __builder.AddAttribute(19, "alt", c.Title);
                    __builder.AddAttribute(20, "loading", "lazy");
                    __builder.AddAttribute(21, "decoding", "async");
                    __builder.CloseElement();
                }

                __builder.OpenElement(22, "span");
                __builder.AddAttribute(23, "class", "source-text");
                __builder.OpenElement(24, "span");
                __builder.AddAttribute(25, "class", "source-title");
                __builder.AddContent(26, c.Title);
                __builder.CloseElement();
                // Only one provenance line is shown, in this priority: web host, then page number,
                // then heading. A web source with a page shows only its host.
                if (!string.IsNullOrEmpty(c.Url))
                {
                    __builder.OpenElement(27, "span");
                    __builder.AddAttribute(28, "class", "source-heading");
                    __builder.AddMarkupContent(29, "🌐 ");
                    __builder.AddContent(30, HostOf(c.Url));
                    __builder.CloseElement();
                }
                else if (c.Page > 0)
                {
                    __builder.OpenElement(31, "span");
                    __builder.AddAttribute(32, "class", "source-heading");
                    __builder.AddContent(33, "pag. ");
                    __builder.AddContent(34, c.Page);
                    __builder.CloseElement();
                }
                else if (!string.IsNullOrEmpty(c.Heading))
                {
                    __builder.OpenElement(35, "span");
                    __builder.AddAttribute(36, "class", "source-heading");
                    __builder.AddContent(37, c.Heading);
                    __builder.CloseElement();
                }

                __builder.CloseElement();

                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>Il dominio di una fonte di rete, che è tutto quanto ne mostra. Un Url non
    /// analizzabile torna com’è.</summary>
    private static string HostOf(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
}
