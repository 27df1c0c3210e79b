/*
 * Tests splitting YAML frontmatter off a note body, and MdFrontmatter.Ensure adding frontmatter to
 * notes that have none.
 */
using Zenrelix.Engine.Content;

namespace Zenrelix.Tests.Engine;

public class FrontmatterTests
{
    [Fact]
    public void Frontmatter_is_split_from_the_body_and_added_where_missing()
    {
        var (front, body) = Frontmatter.Parse("---\r\ntitle: A\r\ntag: solo\r\n---\r\nCorpo\r\n");
        // CRLF line endings come back as LF in the body.
        Assert.Equal(("A", "Corpo\n"), (front.GetString("title"), body));
        // A single tag value reads as a one-item list.
        Assert.Equal(["solo"], front.GetStringList("tag"));

        var broken = Frontmatter.Parse("---\ntitle: [rotto\n---\nCorpo");
        // Invalid YAML yields an empty front, but the block is still removed from the body.
        Assert.Equal((0, "Corpo"), (broken.Front.Count, broken.Body));
        var unclosed = "---\ntitle: A\nCorpo";
        // Without a closing --- nothing counts as frontmatter, and the whole text stays the body.
        Assert.Equal((0, unclosed), (Frontmatter.Parse(unclosed).Front.Count, Frontmatter.Parse(unclosed).Body));

        // Ensure takes the title from the H1 and the area from the last folder (backslash
        // separators count), and adds tipo: nota.
        Assert.Equal("---\ntitle: Titolo\narea: audio\ntipo: nota\n---\n\n# Titolo\ntesto",
            MdFrontmatter.Ensure(@"impianti\audio\x.md", "# Titolo\ntesto"));
        // An existing block is left exactly as it is, even when its YAML is broken.
        Assert.Equal("---\nx: [\n---\nT", MdFrontmatter.Ensure("a/x.md", "---\nx: [\n---\nT"));

        // A title or a PDF name with ':' or '#' reads back whole.
        var colon = Frontmatter.Parse(MdFrontmatter.Ensure("x.md", "# Caldaia: pressione #2\ntesto")).Front;
        Assert.Equal("Caldaia: pressione #2", colon.GetString("title"));
        var proxy = Frontmatter.Parse(Zenrelix.Engine.Ingestion.ProxyScaffold.BuildProxySkeleton("tav #3.pdf", "Tav: 3")).Front;
        Assert.Equal(("tav #3.pdf", "Tav: 3"), (proxy.GetString("pdf-source"), proxy.GetString("title")));
    }
}
