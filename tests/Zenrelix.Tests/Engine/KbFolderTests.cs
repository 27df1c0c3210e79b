/*
 * Builds a small KB folder with KbFolder.Make and checks what FolderDocumentSource loads from it.
 * It also checks how MarkdownRenderer renders a note through NoteResolver, and the nav tree and
 * graph built from the same documents. LoadKb creates a fresh folder on each call, so the two
 * tests do not share files.
 */
using Zenrelix.Engine.Content;
using Zenrelix.Engine.Graph;
using Zenrelix.Engine.Navigation;
using Zenrelix.Engine.Rendering;
using Zenrelix.Engine.Search;

namespace Zenrelix.Tests.Engine;

public class KbFolderTests
{
    private static (IReadOnlyList<KbDocument> Docs, NoteResolver Resolver, MarkdownRenderer Renderer) LoadKb()
    {
        // The .obsidian note must be skipped. schema.png gets Schema.md as its proxy note through
        // image-source.
        var kb = KbFolder.Make(
            ("HOME.md", "# Benvenuto\n\nVedi [[Caldaia]].\n"),
            ("impianti/Caldaia.md", "---\ntitle: Caldaia\narea: clima\ntag: [impianti, caldaie]\n---\n"
                + "Torna alla [[HOME|home]], a [casa](../HOME.md) o a [[Inesistente]].\n\n"
                + "![[schema.png|200]]\n\n> [!WARNING] Pericolo\n> Spegnere prima.\n"),
            ("impianti/Schema.md", "---\nimage-source: schema.png\narea: clima\n---\n# Schema impianto\n"),
            ("impianti/schema.png", "png"),
            (".obsidian/nota.md", "ignorata"));
        var docs = new FolderDocumentSource(kb).Load();
        var resolver = new NoteResolver(docs);   // come KbContext.Load
        // The same resolver fills both of the renderer's constructor parameters.
        return (docs, resolver, new MarkdownRenderer(resolver, resolver));
    }

    [Fact]
    public void Kb_folder_loads_and_a_note_renders_links_embeds_and_callouts()
    {
        var (docs, resolver, renderer) = LoadKb();
        // Note slugs drop ".md" while other files keep their extension, and nothing under
        // .obsidian appears.
        Assert.Equal(["HOME", "impianti/Caldaia", "impianti/Schema", "impianti/schema.png"], docs.Select(d => d.Slug).Order(StringComparer.Ordinal));
        Assert.True(resolver.TryGet("impianti/Caldaia", out var note));
        Assert.Equal(("Caldaia", "clima", DocKind.Markdown), (note.Title, note.Area, note.Kind));
        Assert.Equal(["impianti", "caldaie"], note.Tags);
        var image = docs.Single(d => d.Kind == DocKind.Image);
        // The image takes its title and area from its proxy note.
        Assert.Equal(("Schema impianto", "clima", true), (image.Title, image.Area, image.HasProxy));

        var html = renderer.RenderBody(note.Body);
        // The aliased wikilink and the relative markdown link both resolve to HOME.
        Assert.Contains("<a class=\"wikilink\" href=\"https://appassets.local/__note?name=HOME\">home</a>", html);
        Assert.Contains("<a class=\"wikilink\" href=\"https://appassets.local/__note?name=HOME\">casa</a>", html);
        // An unresolved target still renders as a link, marked broken and titled.
        Assert.Contains("<a class=\"wikilink broken\" href=\"https://appassets.local/__note?name=Inesistente\" title=\"Nota non trovata\">", html);
        // "|200" becomes the width, and the bare file name is resolved to its folder path.
        Assert.Contains("<img class=\"kb-embed\" data-kbfile=\"impianti/schema.png\" alt=\"schema\" width=\"200\"", html);
        // \S+ stands for the callout icon that precedes the title.
        Assert.Matches("<div class=\"callout callout-warning\"><div class=\"callout-title\">\\S+ Pericolo</div><div class=\"callout-body\"><p>Spegnere prima.</p>", html);
        Assert.DoesNotContain("[!WARNING]", html);
    }

    [Fact]
    public void Nav_tree_and_graph_build_from_the_kb()
    {
        var (docs, _, renderer) = LoadKb();

        var nav = NavTreeBuilder.Build(docs);
        Assert.Equal(("Benvenuto", "HOME"), (nav[0].Label, nav[0].Slug));
        Assert.Equal(("impianti", true), (nav[1].Label, nav[1].IsFolder));
        // Both the proxy note and its image are listed under the proxy's title, so "Schema
        // impianto" appears twice.
        Assert.Equal(["Caldaia", "Schema impianto", "Schema impianto"], nav[1].Children.Select(n => n.Label));

        // Vettori uguali per tutte le note: archi semantici solo fra le coppie non già collegate.
        var v = new float[EmbeddingModel.Dimension];
        v[0] = 1;
        // HOME and Caldaia already link each other, so only the two pairs involving Schema can get
        // semantic edges.
        var sem = new[] { "HOME", "impianti/Caldaia", "impianti/Schema" }
            .Select(s => new SemanticIndex.Entry(s, "", "", v, false)).ToList();
        var graph = GraphBuilder.Build(docs, renderer, sem, new GraphOptions());
        var edges = graph.Edges.Select(e => $"{e.Kind} {e.Source}>{e.Target}").ToHashSet();
        Assert.Equal(new HashSet<string>
        {
            "Wikilink HOME>impianti/Caldaia", "Wikilink impianti/Caldaia>HOME",
            "Embed impianti/Caldaia>impianti/schema.png", "Proxy impianti/Schema>impianti/schema.png",
            "Semantic HOME>impianti/Schema", "Semantic impianti/Caldaia>impianti/Schema",
        }, edges);
        // Four nodes: the three notes and the image.
        Assert.Equal(4, graph.Nodes.Count);
        // Caldaia's degree is 4: two wikilinks, the embed and one semantic edge.
        Assert.Equal(4, graph.Nodes.Single(n => n.Slug == "impianti/Caldaia").Degree);
    }
}
