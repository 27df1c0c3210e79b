// Stand-in for the NuGet package Microsoft.AspNetCore.Components.WebView.Wpf (see BlazorWebView.cs):
// the registration call the app makes at startup.
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Servizi di Blazor (IJSRuntime, NavigationManager, …) li fornisce la WebView reale; qui nessuno.</summary>
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services;
}
