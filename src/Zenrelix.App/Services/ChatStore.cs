/*
 * Keeps chat conversations and their messages in one SQLite database, through a single connection
 * that the constructor opens and Dispose closes. The constructor creates the schema on first use
 * and adds the device_id column, which splits conversations by device, with null standing for the
 * operator. Times are stored as UTC DateTime ticks. AppendMessage refreshes updated_utc, which
 * List sorts on and PurgeDeviceConversationsOlderThan compares against. Message order comes from a
 * per-conversation ord counter that is computed at insert time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenrelix.Ui.Abstractions;
using Microsoft.Data.Sqlite;

namespace Zenrelix.App.Services;

/// <summary>
/// Persistenza SQLite delle chat, in %LOCALAPPDATA%\ZenreLix\chats.sqlite (dominio scrivibile dell'utente;
/// mai nell'installazione).
/// </summary>
public sealed class ChatStore : IChatStore, IDisposable
{
    private readonly SqliteConnection _conn;

    public ChatStore(string? dbPath = null)
    {
        // A null path falls back to chats.sqlite under the user's local application data folder.
        dbPath ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenreLix", "chats.sqlite");

        var dir = Path.GetDirectoryName(dbPath);
        // A bare file name has no directory part, so nothing is created and SQLite resolves the
        // name against the current directory.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        _conn = new SqliteConnection("Data Source=" + dbPath);
        _conn.Open();
        using (var cmd = _conn.CreateCommand())
        {
            // IF NOT EXISTS lets this run on every start against an existing database without
            // error.
            cmd.CommandText =
                """
                CREATE TABLE IF NOT EXISTS conversations(
                    id TEXT PRIMARY KEY, title TEXT NOT NULL, created_utc INTEGER, updated_utc INTEGER);
                CREATE TABLE IF NOT EXISTS messages(
                    id INTEGER PRIMARY KEY AUTOINCREMENT, conv_id TEXT NOT NULL, role TEXT NOT NULL,
                    content TEXT NOT NULL, citations_json TEXT, ord INTEGER, created_utc INTEGER);
                CREATE INDEX IF NOT EXISTS ix_messages_conv ON messages(conv_id, ord);
                """;
            cmd.ExecuteNonQuery();
            // Migrazione idempotente: se la colonna c'è già, cade in catch.
            try
            {
                // The base CREATE TABLE has no device_id, so the column is added here; from the
                // second start on the ALTER throws and is swallowed.
                using var alter = _conn.CreateCommand();
                alter.CommandText = "ALTER TABLE conversations ADD COLUMN device_id TEXT;";
                alter.ExecuteNonQuery();
            }
            catch (SqliteException) { /* colonna già presente */ }
        }
    }

    /// <summary>Conversazioni del device (o dell'operatore con <paramref name="deviceId"/> nullo), recenti prima.</summary>
    public IReadOnlyList<ChatConversation> List(string? deviceId)
    {
        using var cmd = _conn.CreateCommand();
        // IS rather than = makes a null deviceId match NULL rows; with = NULL the operator would
        // see no conversations.
        cmd.CommandText =
            "SELECT id, title, updated_utc FROM conversations WHERE device_id IS $d ORDER BY updated_utc DESC;";
        cmd.Parameters.AddWithValue("$d", (object?)deviceId ?? DBNull.Value);

        var list = new List<ChatConversation>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new ChatConversation(r.GetString(0), r.GetString(1), new DateTime(r.GetInt64(2), DateTimeKind.Utc)));
        }

        return list;
    }

    public ChatConversation Create(string? deviceId, string title)
    {
        var id = Guid.NewGuid().ToString("N");
        var now = DateTime.UtcNow.Ticks;
        using var cmd = _conn.CreateCommand();
        // A new conversation starts with created_utc and updated_utc both set to the same tick
        // value.
        cmd.CommandText = "INSERT INTO conversations(id,title,created_utc,updated_utc,device_id) VALUES($i,$t,$c,$c,$d);";
        cmd.Parameters.AddWithValue("$i", id);
        // The title is cut to 80 characters both in the row and in the returned object, so the two
        // match.
        cmd.Parameters.AddWithValue("$t", Trim(title));
        cmd.Parameters.AddWithValue("$c", now);
        cmd.Parameters.AddWithValue("$d", (object?)deviceId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
        return new ChatConversation(id, Trim(title), new DateTime(now, DateTimeKind.Utc));
    }

    public void Delete(string id)
    {
        using var cmd = _conn.CreateCommand();
        // Both statements run in one command and share $i; messages go first so that none is left
        // without its conversation.
        cmd.CommandText = "DELETE FROM messages WHERE conv_id=$i; DELETE FROM conversations WHERE id=$i;";
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<ChatStoredMessage> LoadMessages(string convId)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = "SELECT role, content, citations_json FROM messages WHERE conv_id=$i ORDER BY ord;";
        cmd.Parameters.AddWithValue("$i", convId);
        var list = new List<ChatStoredMessage>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new ChatStoredMessage(
                r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2)));
        }

        return list;
    }

    /// <summary>Appende un messaggio e aggiorna updated_utc della conversazione, in un'unica transazione.</summary>
    public void AppendMessage(string convId, string role, string content, string? citationsJson)
    {
        var now = DateTime.UtcNow.Ticks;
        // The transaction commits the insert and the timestamp update together, or neither of
        // them.
        using var tx = _conn.BeginTransaction();
        using (var cmd = _conn.CreateCommand())
        {
            // ord is the highest existing ord plus one: an empty conversation gets
            // COALESCE(NULL,0)+1 = 1, and one with ords 1..3 gets 4.
            cmd.CommandText =
                "INSERT INTO messages(conv_id,role,content,citations_json,ord,created_utc) VALUES($c,$r,$t,$j,(SELECT COALESCE(MAX(ord),0)+1 FROM messages WHERE conv_id=$c),$now);";
            cmd.Parameters.AddWithValue("$c", convId);
            cmd.Parameters.AddWithValue("$r", role);
            cmd.Parameters.AddWithValue("$t", content);
            cmd.Parameters.AddWithValue("$j", (object?)citationsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$now", now);
            cmd.ExecuteNonQuery();
        }

        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE conversations SET updated_utc=$now WHERE id=$c;";
            cmd.Parameters.AddWithValue("$now", now);
            cmd.Parameters.AddWithValue("$c", convId);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }
    public void PurgeDeviceConversationsOlderThan(DateTime cutoffUtc)
    {
        var cutoff = cutoffUtc.Ticks;
        using var cmd = _conn.CreateCommand();
        // Only device conversations are removed, because the operator's rows have device_id NULL;
        // their messages are deleted first through the same cutoff subquery.
        cmd.CommandText =
            "DELETE FROM messages WHERE conv_id IN " +
            "  (SELECT id FROM conversations WHERE device_id IS NOT NULL AND updated_utc < $c); " +
            "DELETE FROM conversations WHERE device_id IS NOT NULL AND updated_utc < $c;";
        cmd.Parameters.AddWithValue("$c", cutoff);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Keeps the first 80 UTF-16 characters, so a 100-character title becomes 80.
    /// </summary>
    private static string Trim(string s) => s.Length <= 80 ? s : s[..80];

    public void Dispose() => _conn.Dispose();
}
