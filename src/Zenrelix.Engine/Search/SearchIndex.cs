using System.Net;
using Microsoft.Data.Sqlite;
using Zenrelix.Engine.Content;

namespace Zenrelix.Engine.Search;

/// <summary>
/// Full-text index of the knowledge base: an in-memory SQLite FTS5 table over each document's title
/// and text. A query gives slugs, best first (bm25, titles weigh more), each with a snippet of the text
/// as protected HTML: the text encoded, the matched words in <c>&lt;mark&gt;</c>.
/// </summary>
public sealed class SearchIndex : IDisposable
{
    // Markers that can't occur in the text: snippet() puts them around matches, the HTML encoding
    // leaves them alone, then they become <mark>.
    private const string Open = "\u0002", Close = "\u0003";

    private readonly SqliteConnection _db = new("Data Source=:memory:;Pooling=False");

    public SearchIndex()
    {
        _db.Open();
        using var cmd = _db.CreateCommand();
        // remove_diacritics: "perche" finds "perché".
        cmd.CommandText = "CREATE VIRTUAL TABLE docs USING fts5(slug UNINDEXED, manual UNINDEXED, title, body, "
                          + "tokenize = 'unicode61 remove_diacritics 2')";
        cmd.ExecuteNonQuery();
    }

    public void Build(IEnumerable<KbDocument> docs, Func<KbDocument, string> ftsText)
    {
        lock (_db)
        {
            using var tx = _db.BeginTransaction();
            using var cmd = _db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO docs(slug, manual, title, body) VALUES ($slug, $manual, $title, $body)";
            var slug = cmd.Parameters.Add("$slug", SqliteType.Text);
            var manual = cmd.Parameters.Add("$manual", SqliteType.Integer);
            var title = cmd.Parameters.Add("$title", SqliteType.Text);
            var body = cmd.Parameters.Add("$body", SqliteType.Text);
            foreach (var d in docs)
            {
                (slug.Value, manual.Value, title.Value, body.Value) = (d.Slug, d.IsManual ? 1 : 0, d.Title, ftsText(d));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Documents holding every word of <paramref name="query"/> (in the title only when
    /// <paramref name="titlesOnly"/>), best first; PDF manuals only when <paramref name="includeManuals"/>.
    /// </summary>
    internal IReadOnlyList<(string Slug, string Snippet)> Query(string query, bool titlesOnly, int limit, bool includeManuals)
    {
        var terms = FtsTokenize(query);
        if (terms.Count == 0) return [];
        // Each word a quoted phrase, so FTS5 operators typed by the user stay plain words.
        var match = string.Join(" ", terms.Select(t => (titlesOnly ? "title : \"" : "\"") + t + "\""));
        lock (_db)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "SELECT slug, snippet(docs, 3, $open, $close, '…', 24) FROM docs "
                              + "WHERE docs MATCH $match AND ($manuals OR manual = 0) "
                              + "ORDER BY bm25(docs, 0, 0, 10.0, 1.0) LIMIT $limit";
            cmd.Parameters.AddWithValue("$open", Open);
            cmd.Parameters.AddWithValue("$close", Close);
            cmd.Parameters.AddWithValue("$match", match);
            cmd.Parameters.AddWithValue("$manuals", includeManuals);
            cmd.Parameters.AddWithValue("$limit", limit);
            using var r = cmd.ExecuteReader();
            var hits = new List<(string, string)>();
            while (r.Read())
                hits.Add((r.GetString(0), WebUtility.HtmlEncode(r.GetString(1)).Replace(Open, "<mark>").Replace(Close, "</mark>")));
            return hits;
        }
    }

    /// <summary>The words of a query: runs of letters and digits, each once.</summary>
    internal static IReadOnlyList<string> FtsTokenize(string text)
        => ZenrelixRegex.FtsTokenSplitter().Split(text)
            .Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public void Dispose() => _db.Dispose();
}
