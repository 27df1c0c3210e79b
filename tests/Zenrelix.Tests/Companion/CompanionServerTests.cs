/*
 * Runs the desktop app's companion HTTP server over a temporary KB folder and checks its API, file
 * serving, pages and start/stop behaviour through a real HttpClient. InitializeAsync builds the
 * app's service graph with AddDesktop, starts the server on a free loopback port and points the
 * client at the server's PrimaryUrl. DisposeAsync stops the client and server, disposes the stores
 * and deletes the KB folder. Nothing loads the KB at start, so each test that needs content calls
 * LoadKbAsync first. The first test relies on this to see 503 answers. The desktop collection
 * keeps these tests from running in parallel with the other desktop-service tests.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Zenrelix.App.Services;
using Zenrelix.Companion;
using Zenrelix.Companion.Services;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Backends;

namespace Zenrelix.Tests.Companion;

/// <summary>The companion server of the desktop app, on a free loopback port, over the app's LocalKbBackend.</summary>
[Collection(DesktopCollection.Name)]
public sealed class CompanionServerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates one class instance per test, so each test gets its own KB folder, which
    /// DisposeAsync deletes.
    /// </summary>
    private readonly string _kb = DesktopServices.MakeKb();
    private ServiceProvider _sp = null!;
    private CompanionServer _server = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        // The container is built here without loading the KB. That lets the first test observe the
        // server before any load.
        _sp = new ServiceCollection().AddDesktop(_kb).BuildServiceProvider();
        _server = _sp.GetRequiredService<CompanionServer>();
        var port = DesktopServices.FreePort();
        await _server.StartAsync(new CompanionOptions { Port = port, BindAll = false });
        // Redirects are not followed so that the root redirect's Location header can be read. The
        // trailing slash makes relative paths such as "api/kb/search" resolve under PrimaryUrl
        // instead of replacing its last segment.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(_server.PrimaryUrl + "/") };
    }

    public async Task DisposeAsync()
    {
        // The client is disposed first and the server is stopped before the services it uses are
        // disposed.
        _http.Dispose();
        await _server.StopAsync();
        // As the window's Closed handler: the WebView2 PDF renderer is WPF, so the provider itself is not disposed.
        _sp.GetRequiredService<KbLoader>().Dispose();
        _sp.GetRequiredService<ChatStore>().Dispose();
        _sp.GetRequiredService<TelemetryStore>().Dispose();
        // Runs last, after everything that reads the KB has been stopped or disposed.
        Directory.Delete(_kb, true);
    }

    /// <summary>
    /// Reloading through the same KbLoader instance that the server resolves is what switches the
    /// API from 503 to real answers.
    /// </summary>
    private Task LoadKbAsync() => _sp.GetRequiredService<KbLoader>().ReloadAsync();

    [Fact]
    public async Task Api_answers_503_until_the_kb_is_ready_then_HttpKbBackend_reads_the_same_kb()
    {
        // Before any load, the search endpoint answers 503 instead of an empty result.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await _http.GetAsync("api/kb/search?q=caldaia")).StatusCode);
        // HttpKbBackend goes through the same IKbBackend calls over HTTP. Each remote result below
        // is compared with the local backend's result.
        var remote = new HttpKbBackend(_http);
        Assert.False((await remote.GetInfoAsync()).Ready);

        await LoadKbAsync();
        var local = _sp.GetRequiredService<IKbBackend>();
        var info = await remote.GetInfoAsync();
        Assert.True(info.Ready && info.SemanticAvailable);
        Assert.Equal(await local.GetInfoAsync(), info);

        // Among the notes of MakeKb, only caldaia.md contains "pressione", so exactly one hit is
        // expected.
        var hit = Assert.Single(await remote.SearchAsync("pressione", KbSearchMode.Fulltext, false));
        Assert.Equal("caldaia", hit.Slug);
        // A two-word hybrid query still has to rank caldaia first.
        Assert.Equal("caldaia", (await remote.SearchAsync("caldaia bar", KbSearchMode.Hybrid, false))[0].Slug);
        // An unknown mode falls back to the default (hybrid) instead of failing.
        Assert.Contains("caldaia", await _http.GetStringAsync("api/kb/search?q=pressione&mode=boh"));

        var doc = await remote.GetDocumentAsync("caldaia");
        // The HTML must match the local rendering exactly. The "giardino" check shows that the
        // note's wikilink is part of the rendered body.
        Assert.Equal((await local.GetDocumentAsync("caldaia"))!.Html, doc!.Html);
        Assert.Contains("giardino", doc.Html);
        // An unknown slug returns 404, not an empty document.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("api/kb/doc?slug=nessuna")).StatusCode);

        // Assert.Equal on sequences compares element by element, so the remote listing must keep
        // the local order.
        Assert.Equal((await local.GetDocumentsAsync()).Select(c => c.Slug), (await remote.GetDocumentsAsync()).Select(c => c.Slug));
        Assert.Equal((await local.GetNavAsync()).Count, (await remote.GetNavAsync()).Count);
        var graph = await remote.GetKnowledgeGraphAsync();
        Assert.Equal((await local.GetKnowledgeGraphAsync()).Edges.Count, graph.Edges.Count);
        // NotEmpty stops both sides from passing by agreeing on zero edges. The
        // caldaia-to-giardino wikilink should produce at least one.
        Assert.NotEmpty(graph.Edges);
    }

    [Fact]
    public async Task A_start_on_a_busy_port_fails_and_leaves_the_server_stopped_and_startable()
    {
        // ActivatorUtilities builds a second server from the same container, so it shares every
        // registered service with _server.
        var other = ActivatorUtilities.CreateInstance<CompanionServer>(_sp);
        // _server.Port is already bound by the running server, so binding it again must fail with
        // an IOException or a subtype of it.
        await Assert.ThrowsAnyAsync<IOException>(() => other.StartAsync(new CompanionOptions { Port = _server.Port, BindAll = false }));
        Assert.False(other.Running);
        // After the failed start the same instance must be able to start on a free port.
        await other.StartAsync(new CompanionOptions { Port = DesktopServices.FreePort(), BindAll = false });
        Assert.True(other.Running);
        await other.StopAsync();
    }

    [Fact]
    public async Task A_shared_document_address_opens_that_document_in_the_reader()
    {
        await LoadKbAsync();
        // bUnit's context supplies a JSRuntime. Loose mode answers unplanned JS calls with default
        // values and records them; the next lines read those records.
        using var browser = new Bunit.BunitContext();
        browser.JSInterop.Mode = Bunit.JSRuntimeMode.Loose;
        await new WebShareService(browser.JSInterop.JSRuntime).ShareAsync("caldaia", "Manutenzione caldaia");
        // Argument 1 of the recorded zenrelix.shareUrl call is the path built by the share
        // service. That path is then fetched from the companion as a page.
        var path = (string)browser.JSInterop.Invocations["zenrelix.shareUrl"].Single().Arguments[1]!;
        var page = await _http.GetStringAsync(path.TrimStart('/'));
        // The reader-empty marker is absent and the note title is present, which shows the reader
        // rendered the shared document.
        Assert.DoesNotContain("reader-empty", page);
        Assert.Contains("Manutenzione caldaia", page);
    }

    [Fact]
    public async Task Kbfiles_serve_ranges_of_allowed_files_under_the_data_dir_only()
    {
        await LoadKbAsync();
        // An HTTP range of 10-19 is inclusive, so 10 bytes. In foto.png each byte equals its index
        // (0..99), so the body must be bytes 10 through 19.
        var req = new HttpRequestMessage(HttpMethod.Get, "kbfiles/foto.png") { Headers = { Range = new RangeHeaderValue(10, 19) } };
        var part = await _http.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("image/png", part.Content.Headers.ContentType!.MediaType);
        Assert.Equal(Enumerable.Range(10, 10).Select(i => (byte)i), await part.Content.ReadAsByteArrayAsync());

        // secret.txt exists in the KB, but its type is refused, so the answer is 403, not 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.GetAsync("kbfiles/secret.txt")).StatusCode);
        // An encoded ../ path that tries to leave the data folder is also answered with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.GetAsync("kbfiles/..%2F..%2Fetc%2Fx.png")).StatusCode);
        // An allowed extension whose file does not exist gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("kbfiles/manca.pdf")).StatusCode);
    }

    [Fact]
    public async Task Pages_and_the_embedded_blazor_script_are_served()
    {
        await LoadKbAsync();
        // The root path redirects to /chat. This is only visible because AllowAutoRedirect is off.
        Assert.Equal("/chat", (await _http.GetAsync("")).Headers.Location!.OriginalString);
        var page = await _http.GetStringAsync("chat");
        Assert.Contains("_framework/blazor.web.js", page);
        var js = await _http.GetAsync("_framework/blazor.web.js");
        Assert.Equal("text/javascript", js.Content.Headers.ContentType!.MediaType);
        // The size floor of more than 10,000 bytes rules out an empty or near-empty script
        // response.
        Assert.True((await js.Content.ReadAsByteArrayAsync()).Length > 10_000);
        // A conversation that does not exist is refused before any rendering.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("api/export/chat-pdf?conv=nessuna&title=x")).StatusCode);
    }
}
