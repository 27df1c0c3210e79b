/*
 * Stores indexed documents in a SQLite file: a docs row per (sha, model) holds the full-text
 * string, and chunk rows per (sha, model, ord) hold heading, text, page and the vector. Put
 * rewrites a document inside one transaction; Get reads the docs row first and then the chunks in
 * ord order. Vectors are kept as the raw bytes of their float arrays.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace Zenrelix.Engine.Search;

/// <summary>
/// Per-user cache of indexed documents (<c>index-cache.sqlite</c>): the <see cref="CachedDoc"/> of a file,
/// keyed by the file's SHA-256 and the model key, so a second load reuses the vectors and a changed
/// file or model is embedded again.
/// </summary>
public sealed class IndexCache : IDisposable
{
    private readonly SqliteConnection _db;

    public IndexCache(string dbPath)
    {
        // GetFullPath gives a bare file name a parent directory, so the directory can always be
        // created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
        // With pooling off, Dispose closes the file itself instead of keeping it open in a pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
        _db.Open();
        using var cmd = _db.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS docs(sha TEXT NOT NULL, model TEXT NOT NULL, fts TEXT NOT NULL,
                PRIMARY KEY (sha, model));
            CREATE TABLE IF NOT EXISTS chunks(sha TEXT NOT NULL, model TEXT NOT NULL, ord INTEGER NOT NULL,
                heading TEXT NOT NULL, text TEXT NOT NULL, page INTEGER NOT NULL, vector BLOB NOT NULL,
                PRIMARY KEY (sha, model, ord));
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>The cached document, or null when this file was never indexed with this model.</summary>
    public CachedDoc? Get(string sha, string modelKey)
    {
        using var cmd = Command("SELECT fts FROM docs WHERE sha = $sha AND model = $model", sha, modelKey);
        // A missing docs row means the file was never cached; a row with no chunks still yields a
        // document with an empty list.
        if (cmd.ExecuteScalar() is not string fts) return null;
        // The command is reused, so the $sha and $model parameters carry over to the chunk query.
        cmd.CommandText = "SELECT heading, text, page, vector FROM chunks WHERE sha = $sha AND model = $model ORDER BY ord";
        using var r = cmd.ExecuteReader();
        var chunks = new List<CachedChunk>();
        while (r.Read())
            chunks.Add(new CachedChunk(r.GetString(0), r.GetString(1), r.GetInt32(2),
                MemoryMarshal.Cast<byte, float>((byte[])r[3]).ToArray()));
        return new CachedDoc(fts, chunks);
    }

    public void Put(string sha, string modelKey, CachedDoc doc)
    {
        using var tx = _db.BeginTransaction();
        // Old chunks go first: if a document shrinks from 10 chunks to 6, ords 6–9 would otherwise
        // survive and come back from Get.
        using (var cmd = Command("DELETE FROM chunks WHERE sha = $sha AND model = $model; "
                                 + "INSERT OR REPLACE INTO docs(sha, model, fts) VALUES ($sha, $model, $fts)", sha, modelKey))
        {
            cmd.Parameters.AddWithValue("$fts", doc.FtsText);
            cmd.ExecuteNonQuery();
        }
        using var ins = Command("INSERT INTO chunks(sha, model, ord, heading, text, page, vector) "
                                + "VALUES ($sha, $model, $ord, $heading, $text, $page, $vector)", sha, modelKey);
        // The parameters are created once and reassigned for each chunk, so one command serves the
        // whole loop.
        var ord = ins.Parameters.Add("$ord", SqliteType.Integer);
        var heading = ins.Parameters.Add("$heading", SqliteType.Text);
        var text = ins.Parameters.Add("$text", SqliteType.Text);
        var page = ins.Parameters.Add("$page", SqliteType.Integer);
        var vector = ins.Parameters.Add("$vector", SqliteType.Blob);
        for (int i = 0; i < doc.Chunks.Count; i++)
        {
            var ch = doc.Chunks[i];
            (ord.Value, heading.Value, text.Value, page.Value) = (i, ch.Heading, ch.Text, ch.Page);
            vector.Value = MemoryMarshal.AsBytes(ch.Vector.AsSpan()).ToArray();
            ins.ExecuteNonQuery();
        }
        // If an insert throws, the transaction is disposed without a commit and the previous
        // cached entry stays as it was.
        tx.Commit();
    }

    private SqliteCommand Command(string sql, string sha, string modelKey)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$sha", sha);
        cmd.Parameters.AddWithValue("$model", modelKey);
        return cmd;
    }

    public void Dispose() => _db.Dispose();
}
