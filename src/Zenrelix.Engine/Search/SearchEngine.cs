using System.Globalization;
using System.Net;
using System.Text;
using Zenrelix.Engine.Content;

namespace Zenrelix.Engine.Search;

/// <summary>
/// The search behind the Search page and the companion's <c>/api/kb/search</c>, in every
/// <see cref="SearchMode"/>: Fulltext and Title through the <see cref="SearchIndex"/>, Semantic through the
/// <see cref="SemanticIndex"/>, Hybrid both lists merged. Without an embedding model the semantic
/// modes fall back to full text. Snippets are protected HTML with the query's words in <c>&lt;mark&gt;</c>.
/// </summary>
public sealed class SearchEngine
{
    // Reciprocal rank fusion: a hit scores 1 / (RrfK + rank) in each list it is in.
    private const int RrfK = 60;

    private readonly SearchIndex _index;
    private readonly SemanticIndex? _semantic;
    private readonly Dictionary<string, string> _titles = new(StringComparer.OrdinalIgnoreCase);

    public SearchEngine(SearchIndex index, SemanticIndex? semantic, IReadOnlyList<KbDocument> docs)
    {
        _index = index;
        _semantic = semantic;
        foreach (var d in docs) _titles.TryAdd(d.Slug, d.Title);
    }

    public bool SemanticAvailable => _semantic is not null;

    public IReadOnlyList<Hit> Search(string query, SearchMode mode, int limit, bool includeManuals)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];
        if (_semantic is null) mode = mode == SearchMode.Title ? SearchMode.Title : SearchMode.Fulltext;
        var ranked = mode switch
        {
            SearchMode.Title => _index.Query(query, titlesOnly: true, limit, includeManuals),
            SearchMode.Fulltext => _index.Query(query, titlesOnly: false, limit, includeManuals),
            SearchMode.Semantic => Semantic(query, limit, includeManuals),
            _ => Fuse(_index.Query(query, titlesOnly: false, limit, includeManuals),
                      Semantic(query, limit, includeManuals), limit),
        };
        return ranked.Select(h => new Hit(h.Slug, _titles.GetValueOrDefault(h.Slug, h.Slug), h.Snippet)).ToList();
    }

    private IReadOnlyList<(string Slug, string Snippet)> Semantic(string query, int limit, bool includeManuals)
    {
        var terms = SearchIndex.FtsTokenize(query);
        return _semantic!.Search(query, limit, includeManuals).Select(h => (h.Slug, Mark(h.Snippet, terms))).ToList();
    }

    /// <summary>Both lists by reciprocal rank; a slug keeps its first snippet, the full-text one when it has it.</summary>
    private static IReadOnlyList<(string Slug, string Snippet)> Fuse(
        IReadOnlyList<(string Slug, string Snippet)> fulltext, IReadOnlyList<(string Slug, string Snippet)> semantic, int limit)
    {
        var scores = new Dictionary<string, (double Score, string Snippet)>();
        foreach (var list in new[] { fulltext, semantic })
            for (int i = 0; i < list.Count; i++)
            {
                var (slug, snippet) = list[i];
                var cur = scores.GetValueOrDefault(slug, (0, snippet));
                scores[slug] = (cur.Score + 1.0 / (RrfK + i + 1), cur.Snippet);
            }
        return scores.OrderByDescending(kv => kv.Value.Score).Take(limit).Select(kv => (kv.Key, kv.Value.Snippet)).ToList();
    }

    /// <summary>Plain text as HTML, the words equal to a query word (case and accents aside) in &lt;mark&gt;.</summary>
    private static string Mark(string text, IReadOnlyList<string> terms)
    {
        var sb = new StringBuilder();
        int at = 0;
        void Word(string w)
        {
            var hit = terms.Any(t => string.Compare(t, w, CultureInfo.InvariantCulture,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0);
            sb.Append(hit ? "<mark>" + WebUtility.HtmlEncode(w) + "</mark>" : WebUtility.HtmlEncode(w));
        }
        foreach (System.Text.RegularExpressions.Match sep in ZenrelixRegex.FtsTokenSplitter().Matches(text))
        {
            Word(text[at..sep.Index]);
            sb.Append(WebUtility.HtmlEncode(sep.Value));
            at = sep.Index + sep.Length;
        }
        Word(text[at..]);
        return sb.ToString();
    }

    public readonly record struct Hit(string Slug, string Title, string Snippet);
}
