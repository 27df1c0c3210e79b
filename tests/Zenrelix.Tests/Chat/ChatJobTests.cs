using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Zenrelix.App;
using Zenrelix.App.Services;
using Zenrelix.Stubs.Server;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;

namespace Zenrelix.Tests.Chat;

/// <summary>
/// The app's services as App.OnStartup registers them (AppServices), over a KB loaded through KbLoader with
/// the `--kb` argument; config.json points the LLM (Ollama provider), the model feed and DuckDuckGo at the
/// stand-in servers, started in-process on a free loopback port. LocalApplicationData is a temp folder.
/// </summary>
public sealed class ChatApp : IAsyncLifetime
{
    /// <summary>
    /// Kept so DisposeAsync can restore the variable the fixture overwrites.
    /// </summary>
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private WebApplication _stub = null!;
    private IHost _host = null!;
    /// <summary>
    /// Two notes under audio and one PDF under manuali: the content that the answers and drafts
    /// below draw on.
    /// </summary>
    public string Kb { get; } = KbFolder.Make(
        ("audio/amplificatore.md", "---\ntitle: Amplificatore di sala\narea: audio\ntipo: procedura\n---\n# Amplificatore di sala\n\n" +
            "## Accensione\n\nAccendere il mixer prima dell'amplificatore. Poi accendere l'amplificatore con il volume a zero.\n"),
        ("audio/microfoni.md", "---\ntitle: Microfoni\narea: audio\ntipo: scheda\n---\n# Microfoni\n\n" +
            "I radiomicrofoni si ricaricano sulla base. Le batterie durano otto ore.\n"),
        ("manuali/mixer-utente.pdf", "%PDF-1.4"));
    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // Set first, so the config saved below and everything the host reads land in this temp
        // folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("zx-data").FullName);
        var web = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port; Urls reports the real one after StartAsync.
        web.WebHost.UseUrls("http://127.0.0.1:0");
        _stub = web.Build();
        ChatCompletions.Map(_stub);
        ModelFeed.Map(_stub);
        WebSearch.Map(_stub);
        await _stub.StartAsync();
        var url = _stub.Urls.First();
        // The config is saved and then reloaded, so the host starts from what AppConfig.Load
        // reads.
        new AppConfig
        {
            AiProvider = AiProvider.Ollama, AiModel = "llama3.2", AiBaseUrl = url + "/v1", ModelFeedUrl = url + "/model",
            WebSearch = WebSearchProvider.DuckDuckGo, WebSearchBaseUrl = url,
        }.Save();
        var config = AppConfig.Load();
        // PendingArgs hands the KB folder to KbLoader, as the `--kb` argument would.
        config.PendingArgs = ["--kb", Kb];
        var builder = Host.CreateApplicationBuilder();
        AppServices.Add(builder, config);
        _host = builder.Build();
        // Both must finish before any test runs: first the KB, including the model download, then
        // the chat session.
        await Get<KbLoader>().EnsureStartedAsync();
        await Get<ChatSession>().EnsureLoadedAsync();
    }

    public async Task DisposeAsync()
    {
        // The host is disposed first, then the stub servers, and then the environment variable is
        // restored.
        _host.Dispose();
        await _stub.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
    }
}

[Collection(Zenrelix.Tests.App.AppHome.Name)]
public class ChatJobTests(ChatApp app) : IClassFixture<ChatApp>
{
    /// <summary>
    /// Each question starts a new chat, so earlier turns in the shared session do not leak into it;
    /// the answer is the transcript's last turn.
    /// </summary>
    private async Task<ChatTurn> AskAsync(string question, bool web = false)
    {
        var chat = app.Get<ChatSession>();
        chat.NewChat();
        await chat.SendAsync(question, includeManuals: false, webSearch: web);
        return chat.Transcript[^1];
    }

    [Fact]
    public async Task Chat_answers_from_the_KB_with_citations_stores_the_conversation_and_records_usage()
    {
        var loader = app.Get<KbLoader>();
        Assert.Equal(KbStatus.Ready, loader.Status);
        Assert.True(loader.Kb!.SemanticAvailable);   // model downloaded from the stand-in feed
        // Counted before asking, since other tests on the shared fixture also record usage.
        var before = app.Get<TelemetryStore>().Totals(null).Requests;

        var answer = await AskAsync("Come si accende l'amplificatore?");

        var cite = Assert.Single(answer.Citations, c => c.Slug == "audio/amplificatore");
        // The citation's number appears as [n] in the answer, and its HTML links to the note.
        Assert.Contains($"[{cite.Number}]", answer.RawMarkdown);
        Assert.Contains("__note?name=audio", answer.Html.Value);
        Assert.All(answer.Citations, c => Assert.True(string.IsNullOrEmpty(c.Url)));   // web search not asked
        var stored = app.Get<ChatStore>().LoadMessages(app.Get<ChatSession>().CurrentConvId!);
        Assert.Equal(["user", "assistant"], stored.Select(m => m.Role));
        Assert.Equal(answer.RawMarkdown, stored[1].Content);
        Assert.Contains("audio/amplificatore", stored[1].CitationsJson);
        var usage = app.Get<TelemetryStore>();
        // One successful answer adds exactly one usage record, with token counts on both sides.
        Assert.Equal(before + 1, usage.Totals(null).Requests);
        var last = usage.Recent(1)[0];
        Assert.Equal(("Ollama", "llama3.2"), (last.Provider, last.Model));
        Assert.True(last.InTokens > 0 && last.OutTokens > 0);
    }

    [Fact]
    public async Task Chat_with_web_search_cites_the_web_results_beside_the_KB()
    {
        Assert.True(app.Get<ChatSession>().WebSearchAvailable);

        var answer = await AskAsync("Come si accende l'amplificatore?", web: true);

        Assert.Contains(answer.Citations, c => c.Slug == "audio/amplificatore");
        // Web results carry a URL on the stub server, while KB citations have none.
        var webCite = answer.Citations.First(c => c.Url?.StartsWith("http://127.0.0.1:") == true);
        Assert.Contains($"[{webCite.Number}]", answer.RawMarkdown);
        Assert.Contains("Dal web", answer.RawMarkdown);
    }

    [Fact]
    public async Task A_failed_model_call_shows_the_error_and_keeps_only_the_question()
    {
        var config = app.Get<AppConfig>();
        var endpoint = config.AiBaseUrl;
        var before = app.Get<TelemetryStore>().Totals(null).Requests;
        // Port 1 is closed, so the model call fails; finally restores the shared config for the
        // other tests.
        config.AiBaseUrl = "http://127.0.0.1:1/v1";
        try
        {
            var answer = await AskAsync("Come si accende l'amplificatore?");

            Assert.Contains("chat-error", answer.Html.Value);
            Assert.False(answer.Streaming || app.Get<ChatSession>().IsBusy);
            var stored = app.Get<ChatStore>().LoadMessages(app.Get<ChatSession>().CurrentConvId!);
            // Only the question is stored, and no usage is recorded for the failed call.
            Assert.Equal("user", Assert.Single(stored).Role);
            Assert.Equal(before, app.Get<TelemetryStore>().Totals(null).Requests);
        }
        finally { config.AiBaseUrl = endpoint; }
    }

    [Fact]
    public async Task A_note_made_from_a_chat_is_drafted_by_the_model_and_saved_into_the_KB()
    {
        var asked = await AskAsync("Scrivi una nota sulla ricarica dei microfoni");
        // The chat's own document block, which the page offers to save.
        Assert.Equal("Ricarica dei microfoni", app.Get<INoteDraftService>().Detect(asked.RawMarkdown)?.Title);
        var authoring = app.Get<AuthoringSession>();
        // The transcript becomes (is-user, text) pairs, the input StartFromChatAsync takes.
        var turns = app.Get<ChatSession>().Transcript.Select(t => (t.Role == ChatRole.User, t.RawMarkdown)).ToList();

        await authoring.StartFromChatAsync(turns);

        Assert.Equal("Ricarica dei microfoni", authoring.Draft.Title);
        Assert.Contains("ricaricano sulla base", authoring.Draft.Body);
        // The existing microfoni note is offered as a likely duplicate of the new draft.
        Assert.Contains(authoring.DuplicateHits, h => h.Slug == "audio/microfoni");
        // The saved path puts the note under the generale area, with its slugged title as the file
        // name.
        Assert.Equal("Salvato: generale/ricarica-dei-microfoni.md", await authoring.SaveAsync());
        Assert.True(app.Get<KbLoader>().Kb!.Resolver.TryGet("generale/ricarica-dei-microfoni", out _));
    }

    [Fact]
    public async Task Co_authoring_gets_the_draft_through_write_document_and_saves_it_as_a_local_note()
    {
        var authoring = app.Get<AuthoringSession>();
        authoring.StartBlank();

        await authoring.SendAsync("Scrivi una procedura sulla manutenzione delle batterie, area audio");

        Assert.Equal(("Manutenzione delle batterie, area audio", "audio", "procedura"),
            (authoring.Draft.Title, authoring.Draft.Area, authoring.Draft.Tipo));
        Assert.Contains("Le batterie durano otto ore.", authoring.Draft.Body);
        Assert.Contains("Ho scritto la nota", authoring.Transcript[^1].RawMarkdown);
        await authoring.SendAsync("Aggiungi quali manuali ci sono");
        Assert.Contains("(slug: manuali/mixer-utente.pdf)", authoring.Draft.Body);   // listed by list_manuals
        var saved = await authoring.SaveAsync();
        Assert.False(authoring.Draft.Dirty);
        // The save message ends with the path relative to the KB folder, which is where notes are
        // written here.
        var file = Path.Combine(app.Kb, saved["Salvato: ".Length..]);
        Assert.Contains("tipo: procedura", File.ReadAllText(file));
        Assert.Contains(app.Get<KbLoader>().Kb!.Documents, d => d.Title == authoring.Draft.Title);
    }

    [Fact]
    public async Task Starting_over_while_a_turn_runs_leaves_the_turn_out_of_the_new_session()
    {
        // A new chat while the answer is pending: the answer is still stored in its own conversation.
        var chat = app.Get<ChatSession>();
        chat.NewChat();
        string? conv = null;
        // Once the answer starts streaming, this conversation is remembered and a new chat is
        // started mid-turn.
        void NewChat() { if (chat.Transcript is [.., { Streaming: true }]) { conv = chat.CurrentConvId; chat.NewChat(); } }
        chat.Changed += NewChat;
        try { await chat.SendAsync("Come si accende l'amplificatore?", includeManuals: false, webSearch: false); }
        finally { chat.Changed -= NewChat; }
        Assert.Equal(["user", "assistant"], app.Get<ChatStore>().LoadMessages(conv!).Select(m => m.Role));

        // A new co-authoring session while a turn streams: the old turn adds nothing to the new session's history.
        var authoring = app.Get<AuthoringSession>();
        authoring.StartBlank();
        // Once the draft body fills in mid-turn, a new blank session is started.
        void StartBlank() { if (authoring.Draft.Body.Length > 0) authoring.StartBlank(); }
        authoring.Changed += StartBlank;
        try { await authoring.SendAsync("Scrivi una procedura sulla ricarica dei microfoni"); }
        finally { authoring.Changed -= StartBlank; }
        // _turns is private, so reflection reads the new session's history to check that it stayed
        // empty.
        var history = (List<ChatMessage>)typeof(AuthoringSession)
            .GetField("_turns", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(authoring)!;
        Assert.Empty(history);
        Assert.False(authoring.IsBusy);
    }
}
