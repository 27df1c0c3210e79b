using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components;

/// <summary>
/// App-level host for the image popup. Subscribes to the app-lifetime
/// <see cref="ReaderState"/> image-request event and drives the `zenrelix.lightbox*`
/// JS module (define once in App/Home template). Render cost is zero — the host
/// emits no markup; the lightbox lives in JS.
/// </summary>
public class ImageLightboxHost : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ReaderState Reader { get; set; } = default!;

    protected override void OnInitialized()
        => Reader.ImageRequested += OnImageRequested;

    /// <summary>
    /// async void because it is an event handler; every exception must be caught here or it would
    /// escape unobserved.
    /// </summary>
    private async void OnImageRequested(ImageOpenRequest req)
    {
        try
        {
            // The event can be raised outside the renderer's context, so the JS call is dispatched
            // through InvokeAsync.
            await InvokeAsync(async () =>
            {
                await JS.InvokeVoidAsync("zenrelix.openLightbox", new
                {
                    src = req.Url,
                    caption = req.Caption,
                    proxySlug = req.ProxySlug,
                });
            });
        }
        catch
        {
            // A lightbox prompt may race the app being closed/unloaded: ignore.
        }
    }

    /// <summary>
    /// Detach from the app-lifetime ReaderState, which would otherwise keep this host referenced.
    /// </summary>
    public void Dispose()
        => Reader.ImageRequested -= OnImageRequested;
}
