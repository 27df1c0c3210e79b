using Zenrelix.Engine.Content;

namespace Zenrelix.Engine.Navigation;

/// <summary>
/// Builds the vault's navigation tree from the relative note paths: a root-level home
/// note first, then the folder hierarchy.
/// </summary>
public static class NavTreeBuilder
{
    /// <summary>
    /// Matched case-insensitively, so the mixed-case entries are redundant but harmless.
    /// </summary>
    private static readonly string[] HomeSlugs = ["HOME", "home", "index", "INDICE"];

    public static IReadOnlyList<NavNode> Build(IEnumerable<KbDocument> documents)
    {
        var docs = documents.ToList();

        // Hierarchical root: folders become path-keyed subtrees.
        var root = new NavNode { Label = string.Empty };

        // A root-level HOME/index note is pinned at the very top as a plain entry, not
        // filed under a folder.
        NavNode? homeNode = null;
        // Sorting by path first makes the chosen home note deterministic: with several root home
        // notes the last in path order wins.
        foreach (var doc in docs.OrderBy(d => d.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            var segments = doc.RelativePath.Split('/');
            // Only root-level files qualify; a "home" note in a folder is filed normally.
            if (segments.Length == 1 && HomeSlugs.Contains(doc.Slug, StringComparer.OrdinalIgnoreCase))
            {
                homeNode = new NavNode { Label = doc.Title, Slug = doc.Slug };
                continue;
            }

            var current = root;
            for (var depth = 0; depth < segments.Length - 1; depth++)
            {
                var folder = segments[depth];
                var child = current.Children.FirstOrDefault(
                    n => n.IsFolder && n.Label == folder);
                if (child is null)
                {
                    child = new NavNode { Label = folder };
                    current.Children.Add(child);
                }

                current = child;
            }

            current.Children.Add(new NavNode
            {
                Label = doc.Title,
                Slug = doc.Slug,
            });
        }

        SortRecursive(root);

        var top = new List<NavNode>();
        if (homeNode is not null)
            top.Add(homeNode);
        // The home note stays first because it is added after sorting.
        top.AddRange(root.Children);
        return top;
    }

    private static void SortRecursive(NavNode node)
    {
        // Folders first, then notes; alphabetical within each group.
        node.Children.Sort((a, b) => a.IsFolder == b.IsFolder
            ? string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase)
            : a.IsFolder
                ? -1
                : 1);

        foreach (var child in node.Children)
            SortRecursive(child);
    }
}
