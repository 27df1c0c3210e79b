namespace Zenrelix.App.Components;

using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Zenrelix.Ui.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

/// <summary>Router + ErrorBoundary: senza, una NRE in render-tree distrugge l'intera Blazor
/// (= freeze della UI). Così l'errore resta confinato alla pagina, con la traccia visibile.</summary>
public class Routes : ComponentBase
{
    /// <summary>
    /// Filled by the reference capture below; it is null until the first found route renders.
    /// </summary>
    private ErrorBoundary? _eb;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(Routes).Assembly);
        builder.AddComponentParameter(2, "AdditionalAssemblies", new[] { typeof(Search).Assembly });
        // The ErrorBoundary wraps only found routes; the NotFound layout renders outside it.
        builder.AddAttribute(3, nameof(Router.Found), (RenderFragment<RouteData>)(routeData => b =>
        {
            // The boundary sits inside Found, so an exception in a page or its MainLayout is
            // caught here rather than tearing down the whole circuit. Found renders again on each
            // navigation, which recovers the boundary, so the next route shows its page again.
            _eb?.Recover();
            b.OpenComponent<ErrorBoundary>(4);
            b.AddAttribute(5, nameof(ErrorBoundary.ChildContent), (RenderFragment)(b2 =>
            {
                b2.OpenComponent<RouteView>(6);
                b2.AddComponentParameter(7, nameof(RouteView.RouteData), routeData);
                b2.AddComponentParameter(8, nameof(RouteView.DefaultLayout), typeof(MainLayout));
                b2.CloseComponent();
            }));
            b.AddAttribute(9, nameof(ErrorBoundary.ErrorContent), (RenderFragment<Exception>)(ex => b3 =>
            {
                b3.OpenElement(10, "pre");
                // The full stack trace is shown in the page in place of the content, instead of a
                // generic message.
                b3.AddAttribute(11, "style", "white-space:pre-wrap;padding:20px;color:#b00;font-size:12px");
                b3.AddContent(12, ex.ToString());
                b3.CloseElement();
            }));
            // The captured reference lets the boundary be reached later, for example to call
            // Recover after navigating away.
            b.AddComponentReferenceCapture(13, o => _eb = (ErrorBoundary)o);
            b.CloseComponent();
        }));
        // Unknown routes still use MainLayout, so the rail stays usable for getting out of the
        // page.
        builder.AddAttribute(14, nameof(Router.NotFound), (RenderFragment)(builder2 =>
        {
            builder2.OpenComponent<LayoutView>(15);
            builder2.AddComponentParameter(16, nameof(LayoutView.Layout), typeof(MainLayout));
            builder2.AddAttribute(17, nameof(LayoutView.ChildContent), (RenderFragment)(b =>
                b.AddMarkupContent(18, "<p class=\"page-pad\">Pagina non trovata.</p>")));
            builder2.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
