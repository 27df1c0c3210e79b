/*
 * Checks that ChatMarkdown turns an answer into HTML. A wikilink image embed resolves through a
 * KbImageIndex loaded over HTTP. A citation marker becomes a link to the cited note, with the
 * photo attached to that note as its thumbnail. An html code block becomes a diagram, with the
 * script and the event-handler attribute stripped.
 */
using System.Net;
using System.Net.Http.Json;
using Zenrelix.Engine.Ai;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Backends;
using Zenrelix.Ui.Services;

namespace Zenrelix.Tests.Ui;

public class ChatMarkdownTests
{
    // Answers /api/kb/docs with one photo that belongs to the note impianti/audio.
    private sealed class DocsHandler : HttpMessageHandler
    {
        /// <summary>
        /// Returns the same one-card list for any request, so the test does not depend on the URL
        /// the backend calls.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new[] { new KbDocCard("foto/mixer.jpg", "Mixer", "", "", false, false, "",
                    IsImage: true, ProxySlug: "impianti/audio") }),
            });
    }

    [Fact]
    public async Task Answer_with_embed_diagram_and_citation_becomes_html()
    {
        using var images = new KbImageIndex(new HttpKbBackend(new HttpClient(new DocsHandler()) { BaseAddress = new Uri("http://127.0.0.1/") }));
        await images.EnsureLoadedAsync();
        var cites = new[] { new Citation(1, "impianti/audio", "Impianto audio", "Messa in servizio") };
        // The embed gives only the file name mixer.jpg and a width of 240; the index resolves it
        // to foto/mixer.jpg.
        var md = "Il mixer è in regia [1].\n\n![[mixer.jpg|240]]\n\n```html\n<div style=\"display:flex\" onclick=\"x()\">A &amp; B</div><script>alert(1)</script>\n```\n";

        // The lambda turns a KB-relative path into the image URL the assertions expect.
        var html = ChatMarkdown.AnswerToHtml(md, cites, images, p => "https://kbfiles/" + p);

        Assert.Contains("<img src=\"https://kbfiles/foto/mixer.jpg\" class=\"kb-embed\" data-kbfile=\"foto/mixer.jpg\"", html);
        Assert.Contains("width=\"240\"", html);
        Assert.Contains("<a class=\"cite cite-photo\" href=\"https://appassets.local/__note?name=impianti%2Faudio&anchor=messa-in-servizio\">" +
                        "<img class=\"cite-thumb\" src=\"https://kbfiles/foto/mixer.jpg\"", html);
        Assert.Contains("<div class=\"kb-diagram\"><div style=\"display:flex\">A &amp; B</div>", html);
        Assert.DoesNotContain("<script", html);
        Assert.DoesNotContain("onclick", html);
    }
}
