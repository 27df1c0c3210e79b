/*
 * Checks how ChatHtml.Linkify turns bracketed citation numbers in answer HTML into links. There is
 * one case for each kind of citation: note section, PDF page, web page and image.
 */
using Zenrelix.Engine.Ai;
using Zenrelix.Engine.Rendering;

namespace Zenrelix.Tests.Engine;

public class ChatHtmlTests
{
    [Fact]
    public void Citation_numbers_become_links_to_the_cited_passage()
    {
        Citation[] cites =
        [
            new(1, "impianti/Caldaia", "Caldaia", "Messa in funzione"),
            new(2, "manuali/guida.pdf", "Guida", "", Page: 4),
            new(3, "", "Sito", "", Url: "https://example.org/?a=1&b=2"),
            new(4, "impianti/Schema", "Schema", ""),
        ];
        // The third argument maps a slug to an image path; only Schema has one. The fourth
        // argument turns a relative path into a file URL. [9] has no citation and stays plain
        // text, and the [1] inside code is left alone.
        var html = ChatHtml.Linkify("<p>Vedi [1], [2], [3], [4] e [9].</p><code>[1]</code>", cites,
            slug => slug == "impianti/Schema" ? "impianti/schema 1.png" : null, rel => "https://appassets.local/kb/" + rel);

        // The section "Messa in funzione" becomes the anchor messa-in-funzione, and the PDF page 4
        // becomes anchor 4. The web URL's & is HTML-encoded and the link opens a new tab. The
        // image citation gets a thumbnail whose space is percent-encoded.
        Assert.Equal("<p>Vedi <a class=\"cite\" href=\"https://appassets.local/__note?name=impianti%2FCaldaia&anchor=messa-in-funzione\">[1]</a>, "
            + "<a class=\"cite\" href=\"https://appassets.local/__note?name=manuali%2Fguida.pdf&anchor=4\">[2]</a>, "
            + "<a class=\"cite cite-web\" href=\"https://example.org/?a=1&amp;b=2\" target=\"_blank\" rel=\"noopener\">[3]</a>, "
            + "<a class=\"cite cite-photo\" href=\"https://appassets.local/__note?name=impianti%2FSchema\"><img class=\"cite-thumb\" "
            + "src=\"https://appassets.local/kb/impianti/schema%201.png\" alt=\"\" loading=\"lazy\" decoding=\"async\">[4]</a> e [9].</p><code>[1]</code>", html);
    }
}
