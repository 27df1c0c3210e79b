using Zenrelix.Ui.Abstractions;
using Microsoft.Data.Sqlite;

namespace Zenrelix.App.Services;

/// <summary>Totali di consumo: richieste e token in/out.</summary>
public sealed record UsageTotals(long Requests, long InTokens, long OutTokens);

/// <summary>Consumo raggruppato per provider e modello.</summary>
public sealed record ModelUsage(string Provider, string Model, long Requests, long InTokens, long OutTokens);

/// <summary>Una richiesta registrata.</summary>
public sealed record UsageEntry(DateTime Utc, string Provider, string Model, long InTokens, long OutTokens);

/// <summary>
/// Telemetria dei token AI in SQLite, accanto alle chat: %LOCALAPPDATA%\ZenreLix\telemetry.sqlite.
/// Una riga per richiesta; la pagina Statistiche ne legge totali, ripartizione per modello e ultime richieste.
/// </summary>
public sealed class TelemetryStore : IChatTelemetry, IDisposable
{
    private readonly SqliteConnection _conn;

    public TelemetryStore(string? dbPath = null)
    {
        dbPath ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenreLix", "telemetry.sqlite");
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        _conn = new SqliteConnection("Data Source=" + dbPath);
        _conn.Open();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText =
            """
            CREATE TABLE IF NOT EXISTS usage(
                id INTEGER PRIMARY KEY AUTOINCREMENT, utc INTEGER NOT NULL, provider TEXT NOT NULL,
                model TEXT NOT NULL, tokens_in INTEGER NOT NULL, tokens_out INTEGER NOT NULL, conv_id TEXT);
            CREATE INDEX IF NOT EXISTS ix_usage_utc ON usage(utc);
            """;
        cmd.ExecuteNonQuery();
    }

    // Una sola connessione condivisa: chat del desktop e del companion registrano da thread diversi.
    public void Record(string provider, string model, int tokensIn, int tokensOut, string convId)
    {
        lock (_conn)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText =
                "INSERT INTO usage(utc,provider,model,tokens_in,tokens_out,conv_id) VALUES($u,$p,$m,$i,$o,$c);";
            cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.Ticks);
            cmd.Parameters.AddWithValue("$p", provider);
            cmd.Parameters.AddWithValue("$m", model);
            cmd.Parameters.AddWithValue("$i", tokensIn);
            cmd.Parameters.AddWithValue("$o", tokensOut);
            cmd.Parameters.AddWithValue("$c", convId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Totali dalle richieste registrate da <paramref name="sinceUtc"/> in poi; null = da sempre.</summary>
    public UsageTotals Totals(DateTime? sinceUtc)
    {
        var rows = Query(
            "SELECT COUNT(*), COALESCE(SUM(tokens_in),0), COALESCE(SUM(tokens_out),0) FROM usage WHERE utc >= $s;",
            r => new UsageTotals(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2)), ("$s", sinceUtc?.Ticks ?? 0L));
        return rows[0];
    }

    /// <summary>Per provider e modello, i più usati (in token) prima.</summary>
    public IReadOnlyList<ModelUsage> ByModel() => Query(
        "SELECT provider, model, COUNT(*), SUM(tokens_in), SUM(tokens_out) FROM usage " +
        "GROUP BY provider, model ORDER BY SUM(tokens_in)+SUM(tokens_out) DESC;",
        r => new ModelUsage(r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetInt64(3), r.GetInt64(4)));

    /// <summary>Le ultime <paramref name="n"/> richieste, la più recente prima.</summary>
    public IReadOnlyList<UsageEntry> Recent(int n) => Query(
        "SELECT utc, provider, model, tokens_in, tokens_out FROM usage ORDER BY id DESC LIMIT $n;",
        r => new UsageEntry(new DateTime(r.GetInt64(0), DateTimeKind.Utc), r.GetString(1), r.GetString(2),
            r.GetInt64(3), r.GetInt64(4)), ("$n", n));

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object Value)[] args)
    {
        lock (_conn)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
            var list = new List<T>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(read(r));
            return list;
        }
    }

    public void Dispose() => _conn.Dispose();
}
