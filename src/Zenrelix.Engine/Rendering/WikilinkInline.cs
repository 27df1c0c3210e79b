using Markdig.Parsers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax.Inlines;

namespace Zenrelix.Engine.Rendering;

/// <summary>A resolved-or-unresolved <c>[[wikilink]]</c> encountered in note content.</summary>
public sealed class WikilinkInline : LeafInline
{
    /// <summary>
    /// Name after stripping folder and ".md", used for display and as the fallback link target.
    /// </summary>
    public required string LookupName { get; init; }

    public string? Anchor { get; init; }

    public required string Display { get; init; }

    /// <summary>Slug of the resolved note, or <c>null</c> when the target doesn't exist.</summary>
    public string? ResolvedSlug { get; init; }

    /// <summary>
    /// Broken means the resolver returned null, or the target name was empty and no lookup was
    /// made.
    /// </summary>
    public bool IsBroken => ResolvedSlug is null;
}
