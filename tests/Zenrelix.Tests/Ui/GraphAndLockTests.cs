/*
 * Covers three things: converting the graph to the client's element list, the Graph page loading
 * it from a slow HTTP backend, and EditLock's password handling over an in-memory store. The DTO
 * test reads the serialized JSON back to check node kinds, labels, positions and edge ids. The
 * page test waits for one loadGraph call among bUnit's recorded JS invocations.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Zenrelix.Engine.Graph;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Backends;
using Zenrelix.Ui.Services;

namespace Zenrelix.Tests.Ui;

public class GraphAndLockTests
{
    [Fact]
    public void Graph_becomes_the_clients_element_list()
    {
        var g = new KnowledgeGraph(
            [new GraphNode("audio", "Audio", "Audio", "Guida", false, 2), new GraphNode("man", "Manuale", "", "", true, 1),
             new GraphNode("f.jpg", "Foto", "", "", false, 1, IsImage: true)],
            [new GraphEdge("audio", "man", EdgeKind.Wikilink, 1), new GraphEdge("f.jpg", "audio", EdgeKind.Proxy, 1),
             new GraphEdge("audio", "man", EdgeKind.Semantic, 0.7)]);

        var el = JsonSerializer.SerializeToElement(GraphDto.From(g));

        var nodes = el.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("data")).ToList();
        // Kind follows the node flags: true in the fifth argument gives pdf, IsImage gives image,
        // and neither gives note.
        Assert.Equal(["note", "pdf", "image"], nodes.Select(n => n.GetProperty("kind").GetString()));
        Assert.Equal("Audio", nodes[0].GetProperty("label").GetString());
        Assert.True(el.GetProperty("nodes")[0].GetProperty("position").TryGetProperty("x", out _));
        var edges = el.GetProperty("edges").EnumerateArray().Select(e => e.GetProperty("data")).ToList();
        // Edge ids join source, target and edge kind with double underscores, so the two
        // audio-to-man edges stay distinct.
        Assert.Equal(["audio__man__Wikilink", "f.jpg__audio__Proxy", "audio__man__Semantic"], edges.Select(e => e.GetProperty("id").GetString()));
        Assert.Equal(["wikilink", "proxy", "semantic"], edges.Select(e => e.GetProperty("kind").GetString()));
    }

    // Answers the web client's graph and info calls a moment later, as a server does.
    private sealed class SlowKbHandler(KnowledgeGraph graph) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The delay makes the data arrive after the first render, so the page has to draw once
            // the data comes in.
            await Task.Delay(50, ct);
            // Routes by path: /graph gets the graph and anything else gets the KB info.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = request.RequestUri!.AbsolutePath.EndsWith("/graph")
                ? JsonContent.Create(graph) : JsonContent.Create(new KbInfo("kb", 1, false, false, true)) };
        }
    }

    [Fact]
    public void Graph_page_draws_the_graph_once_it_has_loaded()
    {
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var graph = new KnowledgeGraph([new GraphNode("audio", "Audio", "Audio", "Guida", false, 0)], []);
        ctx.Services.AddSingleton<IKbBackend>(new HttpKbBackend(new HttpClient(new SlowKbHandler(graph)) { BaseAddress = new Uri("http://127.0.0.1/") }));

        var cut = ctx.Render<Zenrelix.Ui.Components.Pages.Graph>();

        // Exactly one loadGraph call: the page draws after loading, and only once.
        cut.WaitForAssertion(() => Assert.Single(ctx.JSInterop.Invocations["zenrelix.loadGraph"]));
    }

    private sealed class MemoryPasswordStore : IEditPasswordStore
    {
        public string? Hash { get; set; }
        public string? Salt { get; set; }
        /// <summary>
        /// Counts Save calls so the test can check how often EditLock persists.
        /// </summary>
        public int Saves;
        public void Save() => Saves++;
    }

    [Fact]
    public void Edit_lock_sets_checks_and_changes_its_password()
    {
        var store = new MemoryPasswordStore();
        var first = new EditLock(store);
        Assert.False(first.Unlock("qualsiasi"));   // nothing set: stays closed
        first.SetPassword("sala-2024");
        Assert.True(first.IsUnlocked);

        var next = new EditLock(store);            // next session: locked, same store
        Assert.False(next.Unlock("sbagliata"));
        Assert.False(next.IsUnlocked);
        Assert.True(next.Unlock("sala-2024"));

        next.SetPassword("nuova");
        next.Lock();
        // After the change, the old password no longer opens the lock.
        Assert.False(next.Unlock("sala-2024"));
        Assert.True(next.Unlock("nuova"));
        // Two saves, one per SetPassword; Unlock and Lock persist nothing.
        Assert.Equal(2, store.Saves);
    }
}
