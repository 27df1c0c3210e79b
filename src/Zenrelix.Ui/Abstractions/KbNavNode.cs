namespace Zenrelix.Ui.Abstractions;

    /// <summary>
    /// Navigation tree node. For a group, <paramref name="Slug"/> is
    /// the index anchor and <paramref name="Children"/> the entries; for an entry,
    /// <paramref name="Slug"/> is the document slug and
    /// <paramref name="Children"/> is empty. Built by the backend
    /// (<c>ISearchBackend.NavTree</c>) from the curated nav.
    /// </summary>
    public sealed record KbNavNode(string Label, string Slug,
        IReadOnlyList<KbNavNode> Children);
