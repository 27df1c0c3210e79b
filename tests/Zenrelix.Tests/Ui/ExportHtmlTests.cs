/*
 * Checks the standalone HTML exports of a note and of a chat, and the QR data URI. The note export
 * wraps a rendered body in a full page with an escaped title. The chat export escapes prompts,
 * renders answers as markdown with citation links, lists the references and drops blank turns.
 */
using Zenrelix.Engine.Ai;
using Zenrelix.Engine.Navigation;
using Zenrelix.Engine.Rendering;
using Zenrelix.Ui.Services;

namespace Zenrelix.Tests.Ui;

public class ExportHtmlTests
{
    [Fact]
    public void Note_exports_to_a_standalone_page_whose_heading_ids_take_citation_anchors()
    {
        // As KbContext renders a note.
        var body = HtmlRender.Process(new MarkdownRenderer(NullWikilinkResolver.Instance).RenderBody(
            "## Attività di manutenzione\n\n```mermaid\ngraph TD; A-->B\n```\n\nVedi [[Altra nota#Sezione]].\n"));

        var page = NoteExportHtml.Build("Quadro <audio>", body);

        Assert.StartsWith("<!DOCTYPE html>", page);
        Assert.Contains("<title>Quadro &lt;audio&gt;</title>", page);
        // The heading id must equal HeadingSlug of its text, so citation anchors can land on it.
        Assert.Contains($"<h2 id=\"{HeadingSlug.Make("Attività di manutenzione")}\">", page);
        Assert.Contains("<pre class=\"mermaid\">graph TD; A-->B", page);
        Assert.Contains("href=\"https://appassets.local/__note?name=Altra%20nota&anchor=Sezione\"", page);
        Assert.Contains("<script src=\"https://appassets.local/js/mermaid.min.js\"></script>", page);
    }

    [Fact]
    public void Chat_exports_prompts_as_text_answers_with_links_and_references()
    {
        var cites = new[] { new Citation(1, "impianti/audio", "Impianto audio", "Messa in servizio") };
        var page = ChatExportHtml.Build("Audio", new[]
        {
            new ExportTurn(true, "Come <accendo>?\nsubito", []),
            new ExportTurn(false, "Dal **quadro** [1].", cites),
            new ExportTurn(false, "  ", []),
        });

        Assert.Contains("<div class=\"content\">Come &lt;accendo&gt;?<br>subito</div>", page);
        Assert.Contains("<strong>quadro</strong> <a class=\"cite\" href=\"https://appassets.local/__note?name=impianti%2Faudio&anchor=messa-in-servizio\">[1]</a>", page);
        Assert.Contains("<li><span class=\"ref-n\">[1]</span> Impianto audio — <span class=\"ref-w\">Messa in servizio</span></li>", page);
        // Three turns in, two sections out: the answer made only of spaces is dropped.
        Assert.Equal(2, page.Split("<section class=\"turn").Length - 1);
        Assert.Contains(ChatExportHtml.OffscreenMermaidSrc, page);
    }

    [Fact]
    public void Qr_data_uri_is_a_png()
    {
        var uri = Qr.DataUri("http://127.0.0.1:5123");
        Assert.StartsWith("data:image/png;base64,", uri);
        // Decodes the base64 after the prefix and checks the first four bytes of the PNG
        // signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], Convert.FromBase64String(uri["data:image/png;base64,".Length..])[..4]);
    }
}
