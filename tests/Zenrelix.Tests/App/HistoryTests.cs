/*
 * Exercises the two SQLite stores: ChatStore for conversations and their messages, keyed by an
 * optional device id, and TelemetryStore for per-request token counts. Each store is opened on a
 * file in a fresh temp folder. The chat test reopens the same file to check that the data survives
 * a new instance.
 */
using Zenrelix.App.Services;

namespace Zenrelix.Tests.App;

public class HistoryTests
{
    private static string Db(string name) => Path.Combine(KbFolder.Make(), name);

    [Fact]
    public void Chats_are_kept_per_device_with_their_messages_and_old_device_chats_are_purged()
    {
        var path = Db("chats.sqlite");
        using (var store = new ChatStore(path))
        {
            var desk = store.Create(null, "Caldaia");
            var phone = store.Create("tel-1", new string('x', 100));
            // A 100-character title comes back as 80 characters, so Create caps titles at that
            // length.
            Assert.Equal(80, phone.Title.Length);
            store.AppendMessage(desk.Id, "user", "Come si pulisce?", null);
            store.AppendMessage(desk.Id, "assistant", "Così [1].", "[{\"slug\":\"caldaia\"}]");
            store.Create(null, "Seconda");
            // Appending to the first chat after Seconda was created moves it back to the top of
            // the desktop list.
            store.AppendMessage(desk.Id, "user", "Grazie", null);
            Assert.Equal(["Caldaia", "Seconda"], store.List(null).Select(c => c.Title));   // updated_utc recente prima
            // null lists only chats without a device, and a device id lists only its own chats, so
            // an unknown id gives none.
            Assert.Equal([phone.Id], store.List("tel-1").Select(c => c.Id));
            Assert.Empty(store.List("tel-2"));
        }

        using var reopened = new ChatStore(path);
        var id = reopened.List(null)[0].Id;
        Assert.Equal([("user", "Come si pulisce?", null), ("assistant", "Così [1].", "[{\"slug\":\"caldaia\"}]"), ("user", "Grazie", null)],
            reopened.LoadMessages(id).Select(m => (m.Role, m.Content, m.CitationsJson)));
        var phoneId = reopened.List("tel-1")[0].Id;
        reopened.AppendMessage(phoneId, "user", "vecchia", null);
        // A cutoff one minute ahead catches the phone chat despite its fresh message, while the
        // two desktop chats survive, so the purge touches device chats only.
        reopened.PurgeDeviceConversationsOlderThan(DateTime.UtcNow.AddMinutes(1));
        Assert.Empty(reopened.List("tel-1"));
        Assert.Empty(reopened.LoadMessages(phoneId));
        Assert.Equal(2, reopened.List(null).Count);
        reopened.Delete(id);
        Assert.Empty(reopened.LoadMessages(id));
        Assert.Single(reopened.List(null));
    }

    [Fact]
    public void Ai_usage_totals_split_by_model_and_recent_requests()
    {
        using var usage = new TelemetryStore(Db("telemetry.sqlite"));
        var start = DateTime.UtcNow;
        usage.Record("DeepSeek", "deepseek-v4-flash", 100, 20, "c1");
        usage.Record("Ollama", "llama3", 10, 5, "c1");
        usage.Record("DeepSeek", "deepseek-v4-flash", 50, 30, "c2");

        // 3 requests, 100+10+50 = 160 tokens in and 20+5+30 = 55 out; a cutoff later than every
        // record counts nothing.
        Assert.Equal(new UsageTotals(3, 160, 55), usage.Totals(null));
        Assert.Equal(new UsageTotals(3, 160, 55), usage.Totals(start));
        Assert.Equal(new UsageTotals(0, 0, 0), usage.Totals(DateTime.UtcNow.AddMinutes(1)));
        Assert.Equal([new ModelUsage("DeepSeek", "deepseek-v4-flash", 2, 150, 50), new ModelUsage("Ollama", "llama3", 1, 10, 5)], usage.ByModel());
        Assert.Equal([("DeepSeek", 50L), ("Ollama", 10L)], usage.Recent(2).Select(r => (r.Provider, r.InTokens)));
    }
}
