// Stand-in for the NuGet package Microsoft.AspNetCore.Components.WebView.Wpf, which the package feed
// does not serve. It holds only the members the Zenrelix window calls (BlazorWebView with HostPage,
// Services, RootComponents and BlazorWebViewInitialized; RootComponent; AddWpfBlazorWebView), so the
// WPF app builds here; it hosts a WebView2 but renders no Blazor component. On Windows the app is
// built against the real package instead (see README).
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>Un componente radice: il tipo montato sul selettore CSS della pagina host.</summary>
public sealed class RootComponent
{
    public string Selector { get; set; } = "";
    public Type? ComponentType { get; set; }
    public IDictionary<string, object?>? Parameters { get; set; }
}

public sealed class RootComponentsCollection : ObservableCollection<RootComponent>;

public sealed class BlazorWebViewInitializedEventArgs : EventArgs
{
    public WebView2 WebView { get; init; } = null!;
}

/// <summary>Controllo WPF che ospita una WebView2 con la pagina host.</summary>
public class BlazorWebView : ContentControl
{
    public static readonly DependencyProperty HostPageProperty =
        DependencyProperty.Register(nameof(HostPage), typeof(string), typeof(BlazorWebView));

    public static readonly DependencyProperty ServicesProperty =
        DependencyProperty.Register(nameof(Services), typeof(IServiceProvider), typeof(BlazorWebView));

    private readonly WebView2 _webView = new();

    public BlazorWebView()
    {
        Content = _webView;
        Loaded += async (_, _) =>
        {
            await _webView.EnsureCoreWebView2Async();
            BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs { WebView = _webView });
            if (HostPage is { Length: > 0 } page)
                _webView.Source = new Uri(System.IO.Path.GetFullPath(page, AppContext.BaseDirectory));
        };
    }

    public string? HostPage
    {
        get => (string?)GetValue(HostPageProperty);
        set => SetValue(HostPageProperty, value);
    }

    public IServiceProvider? Services
    {
        get => (IServiceProvider?)GetValue(ServicesProperty);
        set => SetValue(ServicesProperty, value);
    }

    public RootComponentsCollection RootComponents { get; } = new();

    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;
}
