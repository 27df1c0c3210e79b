namespace Zenrelix.Engine.Graph;

/// <summary>
/// Deterministic area-anchored seed positions for every graph node.
///
/// Pure function of (node slugs, node areas): same inputs → same positions, no
/// randomness. Every produced value is finite and clamped to [0, BoxSide] on both axes.
/// </summary>
public static class GraphLayoutSeed
{
    // Anchor ring + spread jitter, both as fractions of the bounding-box side.
    private const double AnchorRadiusFactor = 0.34;
    private const double SpreadFactor = 0.16;

    /// <summary>Deterministic bounding-box side (px) so every node gets a real initial position.</summary>
    public static double BoxSide(int nodeCount) => 220.0 * Math.Sqrt(Math.Max(nodeCount, 1));

    /// <summary>
    /// Area-anchored, jittered, deterministic into [0, BoxSide]: a ring of anchors —
    /// one per non-empty <see cref="AreaFamily"/>, ordered by family index —
    /// with each node clustering by its family and sunflower-jittered
    /// by its slug hash. Every value finite, clamped to the box.
    /// </summary>
    public static IReadOnlyDictionary<string, (double X, double Y)> Positions(IReadOnlyList<GraphNode> nodes)
    {
        var result = new Dictionary<string, (double, double)>(StringComparer.Ordinal);
        // A null or empty input gives an empty map rather than throwing.
        if (nodes is null || nodes.Count == 0) return result;
        int n = nodes.Count;
        double side = BoxSide(n);
        double cx = side / 2.0, cy = side / 2.0;

        var counts = new Dictionary<int, int>();
        foreach (var node in nodes)
        {
            int key = AreaFamily.Of(node.Area).Index;
            counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
        }

        var present = counts.Keys.OrderBy(k => k).ToList();
        var anchors = new Dictionary<int, (double, double)>();
        // With a single family, its anchor is the box centre, because a ring of one would sit
        // off-centre.
        if (present.Count == 1)
        {
            anchors[present[0]] = (cx, cy);
        }
        else
        {
            double r = AnchorRadiusFactor * side;
            for (int i = 0; i < present.Count; i++)
            {
                // The minus π/2 places the first family at the top of the ring. For example, with
                // 4 families the anchors sit at 12, 3, 6 and 9 o'clock.
                double ang = (2.0 * Math.PI * i / present.Count) - Math.PI / 2.0;
                anchors[present[i]] = (cx + r * Math.Cos(ang), cy + r * Math.Sin(ang));
            }
        }

        foreach (var node in nodes)
        {
            int fam = AreaFamily.Of(node.Area).Index;
            var (ax, ay) = anchors[fam];
            uint h = Fnv1a32(node.Slug);
            double ang = (h & 0xFFFFu) / 65536.0 * 2.0 * Math.PI;
            // The square root makes points spread evenly over the disc area instead of crowding
            // the centre. The low 16 bits of the hash set the angle and the high 16 bits set the
            // radius.
            double frac = Math.Sqrt(((h >> 16) & 0xFFFFu) / 65536.0);
            // The cluster radius grows with the square root of the family's share of nodes. For
            // example, with side 220·√100 = 2200 and a family of 25 nodes, the maximum spread is
            // 0.16·2200·0.5 = 176 px.
            double spread = SpreadFactor * side * Math.Sqrt((double)counts[fam] / n) * frac;
            // The anchor radius of 0.34 plus the spread fraction of 0.16 is at most 0.5 of the
            // side, but clamping still guards the box edges.
            double x = Clamp(ax + spread * Math.Cos(ang), 0, side);
            double y = Clamp(ay + spread * Math.Sin(ang), 0, side);
            // The result map is ordinal, so slugs that differ only by case get separate positions,
            // and a repeated slug keeps its last position.
            result[node.Slug] = (x, y);
        }

        return result;
    }

    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

    private static uint Fnv1a32(string s)
    {
        uint h = 0x811C9DC5;
        // This is FNV-1a over the UTF-8 bytes, not .NET string hashing, so positions stay the same
        // across processes and runs.
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty))
        {
            h ^= b;
            unchecked { h *= 0x01000193; }
        }
        return h;
    }
}
