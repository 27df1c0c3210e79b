/*
 * Checks when NoteResolver maps a link target to a slug, and when it returns null.
 */
using Zenrelix.Engine.Content;
using Zenrelix.Engine.Navigation;

namespace Zenrelix.Tests.Engine;

public class NoteResolverTests
{
    [Fact]
    public void Links_resolve_only_when_unambiguous()
    {
        var kb = KbFolder.Make(("a/Nota.md", "A"), ("b/Nota.md", "B"), ("c/Unica.md", "C"),
            ("doc/Report.pdf", "%PDF"), ("a/x.png", "1"), ("b/x.png", "2"), ("b/y.png", "3"));
        var r = new NoteResolver(new FolderDocumentSource(kb).Load());

        // Two notes named Nota make the bare name ambiguous. A folder path with ".md" picks one of
        // them.
        Assert.Null(r.Resolve("Nota"));                        // due note omonime
        Assert.Equal("b/Nota", r.Resolve("b/Nota.md"));
        Assert.Equal("c/Unica", r.Resolve("Unica"));
        // A bare name reaches a PDF and returns the slug with ".pdf", while TryGet also finds that
        // PDF without the extension.
        Assert.Equal("doc/Report.pdf", r.Resolve("Report"));   // [[Report]] raggiunge Report.pdf
        Assert.True(r.TryGet("doc/Report", out var pdf) && pdf.Kind == DocKind.Pdf);
        Assert.Null(r.Resolve("Manca"));

        // Images follow the same rule: x.png exists in two folders and needs a path, while y.png
        // is unique.
        Assert.Null(r.ResolveImage("x.png"));
        Assert.Equal("b/x.png", r.ResolveImage("b/x.png"));
        Assert.Equal("b/y.png", r.ResolveImage("y.png"));
    }
}
