/*
 * Maps image embed targets to stored app-relative image paths. The constructor normalizes each
 * path by trimming it, turning backslashes into slashes and removing outer slashes, then indexes
 * it by full path and by file name. ResolveImage tries three lookups in order: an exact path, then
 * a unique folder-qualified suffix, then a unique file name. It returns null when a match is
 * ambiguous or when nothing matches.
 */
namespace Zenrelix.Engine.Rendering;

/// <summary>Lookup index over the app-relative image paths.</summary>
public sealed class ImageEmbedIndex : IEmbedResolver
{
    private readonly Dictionary<string, string> _byPath;
    private readonly Dictionary<string, List<string>> _byName;
    private readonly List<string> _paths = [];

    public ImageEmbedIndex(IEnumerable<string> imageRelativePaths)
    {
        _byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _byName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in imageRelativePaths)
        {
            if (string.IsNullOrWhiteSpace(p))
                continue;
            var n = Normalize(p);
            if (n.Length == 0)
                continue;
            _paths.Add(p);
            // A later duplicate of the same normalized path overwrites the earlier entry here,
            // while _paths and the name bucket keep both copies.
            _byPath[n] = p;
            var leaf = LastSegment(n);
            if (!_byName.TryGetValue(leaf, out var bucket))
                _byName[leaf] = bucket = [];
            bucket.Add(p);
        }
    }

    public int Count => _paths.Count;

    public string? ResolveImage(string target)
    {
        if (string.IsNullOrEmpty(target))
            return null;
        var n = Normalize(target);
        if (n.Length == 0)
            return null;

        if (_byPath.TryGetValue(n, out var exact))
            return exact;

        // Only a target with a folder part is matched as a path suffix; a bare file name
        // falls back to the unique basename below.
        if (n.Contains('/'))
        {
            string? pathHit = null;
            int pathHits = 0;
            foreach (var p in _paths)
            {
                if (!EndsWithSegment(Normalize(p), n))
                    continue;
                pathHit = p;
                // Two paths ending in the same segments, such as a/x/p.png and b/x/p.png for
                // target x/p.png, make the result null instead of falling through to the file-name
                // lookup.
                if (++pathHits > 1)
                    return null; // genuinely ambiguous path
            }
            if (pathHits == 1)
                return pathHit;
        }

        return _byName.TryGetValue(LastSegment(n), out var bucket) && bucket.Count == 1
            ? bucket[0]
            : null;
    }

    private static string Normalize(string s) => s.Trim().Replace('\\', '/').Trim('/');

    private static string LastSegment(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash < 0 ? path : path[(slash + 1)..];
    }

    /// <summary>
    /// Matches whole segments only: target p/a.png fits x/p/a.png but not xp/a.png.
    /// </summary>
    private static bool EndsWithSegment(string path, string suffix) =>
        path.Equals(suffix, StringComparison.OrdinalIgnoreCase)
        || path.EndsWith("/" + suffix, StringComparison.OrdinalIgnoreCase);
}
