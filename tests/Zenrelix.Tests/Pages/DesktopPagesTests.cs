/*
 * Renders the desktop app's Blazor pages with bUnit against the real services that AddDesktop
 * registers over a temporary knowledge base, then drives them with clicks, inputs and navigation.
 * Each test gets its own KB folder and context. Dispose releases the loader, chat and telemetry
 * stores before deleting the folder. ReadyAndUnlockedAsync loads the KB and sets an edit password,
 * the state most pages need before they show their content. Parts tied to WPF or native pickers
 * are worked around: PathRouter is used in place of the router, and the wizard's source folder is
 * set by reflection.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;
using Zenrelix.App.Components;
using Zenrelix.App.Components.Pages;
using Zenrelix.App.Services;
using Zenrelix.Companion;
using Zenrelix.Tests.Companion;
using Zenrelix.Ui.Services;

namespace Zenrelix.Tests.Pages;

/// <summary>The desktop pages rendered with bUnit over the real services, registered as App.OnStartup does.</summary>
[Collection(DesktopCollection.Name)]
public sealed class DesktopPagesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets a fresh KB folder and
    /// context.
    /// </summary>
    private readonly string _kb = DesktopServices.MakeKb();
    private readonly BunitContext _ctx = new();

    public DesktopPagesTests()
    {
        // Loose mode makes JS interop calls from the pages return defaults instead of failing for
        // lack of a setup.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddDesktop(_kb);
    }

    public void Dispose()
    {
        // As the window's Closed handler; the context itself is left undisposed, since disposing it would dispose the
        // WebView2 PDF renderer, which is WPF.
        S<KbLoader>().Dispose();
        S<ChatStore>().Dispose();
        S<TelemetryStore>().Dispose();
        // Deleted last, after the services that work on it have been disposed.
        Directory.Delete(_kb, true);
    }

    /// <summary>
    /// Resolves a registered service from the test context; it throws if the type was never
    /// registered.
    /// </summary>
    private T S<T>() where T : notnull => _ctx.Services.GetRequiredService<T>();

    private async Task ReadyAndUnlockedAsync()
    {
        // Requires the load to end Ready, so a failed load shows up here instead of as a missing
        // page element.
        await S<KbLoader>().ReloadAsync();
        Assert.Equal(KbStatus.Ready, S<KbLoader>().Status);
        S<EditLock>().SetPassword("segreta");
    }

    /// <summary>
    /// Picks the first button whose text contains the fragment; it throws if none does.
    /// </summary>
    private static IElement Button<T>(IRenderedComponent<T> cut, string text) where T : IComponent =>
        cut.FindAll("button").First(b => b.TextContent.Contains(text));

    private string Uri => S<NavigationManager>().Uri;

    [Fact]
    public async Task Index_opens_chat_only_when_the_llm_is_configured_and_the_kb_has_chat()
    {
        // With the KB not yet loaded, Index redirects to /explore.
        _ctx.Render<Zenrelix.App.Components.Pages.Index>();
        Assert.EndsWith("/explore", Uri);

        await S<KbLoader>().ReloadAsync();
        _ctx.Render<Zenrelix.App.Components.Pages.Index>();
        Assert.EndsWith("/explore", Uri);   // DeepSeek senza chiave

        // Only after the provider is switched does Index redirect to /chat.
        S<AppConfig>().AiProvider = AiProvider.Ollama;
        _ctx.Render<Zenrelix.App.Components.Pages.Index>();
        Assert.EndsWith("/chat", Uri);
    }

    [Fact]
    public void Routes_show_the_error_of_a_page_that_fails_and_the_next_route_renders_again()
    {
        // Routes gets PathRouter wherever it would render Router; the predicate matches only the
        // exact Router type.
        _ctx.ComponentFactories.Add(t => t == typeof(Microsoft.AspNetCore.Components.Routing.Router), _ => new PathRouter());
        var cut = _ctx.Render<Routes>();
        S<NavigationManager>().NavigateTo("/stats");
        // The failing page's exception message must appear in the markup instead of taking down
        // the whole tree.
        cut.WaitForAssertion(() => Assert.Contains("Statistiche rotte", cut.Markup), TimeSpan.FromSeconds(10));
        S<NavigationManager>().NavigateTo("/settings");
        // The next navigation must render Settings normally, so the error state does not stick
        // across routes.
        cut.WaitForAssertion(() => Assert.Contains("Reindicizza", cut.Markup), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Page that always throws while rendering, carrying the message the test looks for.
    /// </summary>
    private sealed class Failing : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder b) =>
            throw new InvalidOperationException("Statistiche rotte");
    }

    /// <summary>Router's route table reads every type of the App assembly, WPF ones included (absent here); this
    /// renders Found again on each navigation as Router does, with a failing page at /stats and Settings elsewhere.</summary>
    private sealed class PathRouter : ComponentBase
    {
        [Inject] private NavigationManager Nav { get; set; } = null!;
        /// <summary>
        /// These parameters mirror Router's, so Routes can pass its attributes without the
        /// component rejecting unknown parameters.
        /// </summary>
        [Parameter] public Assembly? AppAssembly { get; set; }
        [Parameter] public IEnumerable<Assembly>? AdditionalAssemblies { get; set; }
        [Parameter] public RenderFragment<RouteData> Found { get; set; } = null!;
        [Parameter] public RenderFragment? NotFound { get; set; }
        /// <summary>
        /// Re-renders on each navigation through InvokeAsync, so the update runs on the renderer's
        /// dispatcher whatever thread raised the event.
        /// </summary>
        protected override void OnInitialized() => Nav.LocationChanged += (_, _) => InvokeAsync(StateHasChanged);
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder b) =>
            b.AddContent(0, Found(new RouteData(Nav.Uri.EndsWith("/stats") ? typeof(Failing) : typeof(Settings), new Dictionary<string, object?>())));
    }

    [Fact]
    public void UnlockDialog_sets_the_password_first_then_refuses_a_wrong_one_and_an_empty_one()
    {
        var cut = _ctx.Render<UnlockDialog>();
        var lk = S<EditLock>();
        // Types the password and presses Enter to submit the dialog.
        void Submit(string pwd)
        {
            cut.Find("input").Input(pwd);
            cut.Find("input").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        }
        // Open goes through InvokeAsync so it runs on the renderer's dispatcher.
        cut.InvokeAsync(cut.Instance.Open);
        // With no password stored yet, the dialog offers to set one; the first submission sets it,
        // unlocks and closes.
        Assert.Contains("Imposta la password di modifica", cut.Markup);
        Submit("segreta");
        Assert.True(lk.IsSet && lk.IsUnlocked && !cut.Instance.IsOpen);
        // Setting the password also writes a hash into AppConfig.
        Assert.NotNull(S<AppConfig>().EditPasswordHash);

        // Once locked, the dialog checks instead: a wrong password and an empty one each show
        // their own error and keep it locked.
        lk.Lock();
        cut.InvokeAsync(cut.Instance.Open);
        Submit("sbagliata");
        Assert.Contains("Password errata.", cut.Markup);
        Assert.False(lk.IsUnlocked);
        Submit("");
        Assert.Contains("Password vuota.", cut.Markup);
        Submit("segreta");
        Assert.True(lk.IsUnlocked && !cut.Instance.IsOpen);
    }

    [Fact]
    public async Task Settings_reindexes_starts_the_companion_and_reports_updates()
    {
        await ReadyAndUnlockedAsync();
        var cut = _ctx.Render<Settings>();
        // The KB from MakeKb holds three documents, and the page also shows its folder path.
        Assert.Contains("3 documenti", cut.Markup);
        Assert.Contains(_kb, cut.Markup);

        await Button(cut, "Reindicizza").ClickAsync(new MouseEventArgs());
        // Reindexing finishes asynchronously, so the test polls for the completion message.
        cut.WaitForAssertion(() => Assert.Contains("Reindicizzazione completata.", cut.Markup));

        // A free port lets the companion server bind without clashing with other listeners.
        var port = DesktopServices.FreePort();
        // The first checkbox enables the companion; Applica applies the setting and the chosen
        // port.
        cut.FindAll("input[type=checkbox]")[0].Change(true);
        cut.Find("input[type=number]").Change(port.ToString());
        await Button(cut, "Applica").ClickAsync(new MouseEventArgs());
        var companion = S<CompanionServer>();
        try
        {
            // Polls until the page shows the address built from the chosen port.
            cut.WaitForAssertion(() => Assert.Contains($"http://127.0.0.1:{port}", cut.Markup));
            Assert.True(companion.Running && S<AppConfig>().CompanionEnabled);
            using var http = new HttpClient();
            // A real HTTP call to the companion confirms it serves the KB info and reports it
            // ready.
            Assert.True((await http.GetFromJsonAsync<Zenrelix.Ui.Abstractions.KbInfo>($"http://127.0.0.1:{port}/api/kb/info"))!.Ready);
        }
        finally { await companion.StopAsync(); }

        await Button(cut, "Verifica aggiornamenti").ClickAsync(new MouseEventArgs());
        // In this setup the update check must end with the unavailable message.
        cut.WaitForAssertion(() => Assert.Contains("Aggiornamenti non disponibili", cut.Markup));
    }

    [Fact]
    public async Task Stats_show_composition_ai_usage_and_integrity()
    {
        await ReadyAndUnlockedAsync();
        // Two recorded calls; the 200 asserted below is 120 + 80, the sum of the first numeric
        // argument of both calls.
        S<TelemetryStore>().Record("Ollama", "llama3", 120, 30, "c1");
        S<TelemetryStore>().Record("Ollama", "llama3", 80, 20, "c2");
        var cut = _ctx.Render<Stats>();
        // Composition line: three notes, no manuals, semantic search active.
        Assert.Contains("3 documenti (3 note, 0 manuali) · semantica: attiva", cut.Markup);
        Assert.Contains("llama3", cut.Markup);
        Assert.Contains("200", cut.Markup);
        Assert.Contains("file locali", cut.Markup);
    }

    [Fact]
    public async Task NotesManager_lists_local_notes_by_area_deletes_one_and_reopens_one_in_the_editor()
    {
        File.SetAttributes(Path.Combine(_kb, "giardino.md"), FileAttributes.ReadOnly);   // come un file di package
        // Saves one more local note, in the impianti area, before the KB is loaded.
        await S<KbManager>().SaveNoteAsync("Pompa di calore", "impianti", "scheda", "Sbrinamento invernale.");
        await ReadyAndUnlockedAsync();
        var cut = _ctx.Render<NotesManager>();
        // The read-only note is left out of the local list, so its title never appears, and only
        // the impianti area gets a heading.
        cut.WaitForAssertion(() => Assert.Contains("2 note locali", cut.Markup));
        Assert.Equal(["Impianti"], cut.FindAll(".notes-area-title").Select(e => e.TextContent));
        Assert.DoesNotContain("Cura del giardino", cut.Markup);

        // The first row's danger button asks for confirmation, and Elimina confirms it.
        cut.FindAll(".note-row-btn.danger")[0].Click();
        await Button(cut, "Elimina").ClickAsync(new MouseEventArgs());
        cut.WaitForAssertion(() => Assert.Contains("1 nota locale", cut.Markup));
        // After the deletion, exactly one .md file other than giardino.md is left anywhere in the
        // KB folder.
        Assert.Single(Directory.GetFiles(_kb, "*.md", SearchOption.AllDirectories), f => !f.EndsWith("giardino.md"));

        // Clicking a row's main area opens that note on the edit route.
        await cut.Find(".note-row-main").ClickAsync(new MouseEventArgs());
        Assert.EndsWith("/edit", Uri);
    }

    [Fact]
    public async Task InitWizard_previews_a_source_folder_up_to_triage()
    {
        await ReadyAndUnlockedAsync();
        // Source folder with one markdown note and a PDF whose single blank page has no text.
        var src = KbFolder.Make(("note/ricetta.md", "# Ricetta\n\nPasta al pomodoro."));
        var pdf = new PdfDocumentBuilder();
        pdf.AddPage(PageSize.A4);
        File.WriteAllBytes(Path.Combine(src, "scansione.pdf"), pdf.Build());
        var cut = _ctx.Render<InitWizard>();
        Assert.Contains(_kb, cut.Markup);
        // Moves past the first step, which showed the target KB folder.
        Button(cut, "Avanti").Click();
        // The folder comes from the native (WPF) picker: set as PickSource sets it.
        typeof(InitWizard).GetField("_sourceDir", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(cut.Instance, src);
        // Re-renders so the page picks up the field set by reflection.
        cut.Render();
        await Button(cut, "Controlla i documenti").ClickAsync(new MouseEventArgs());
        // The preview puts the note in the searchable group and the text-less PDF in the view-only
        // group.
        cut.WaitForAssertion(() => Assert.Contains("Saranno cercabili (1)", cut.Markup));
        Assert.Contains("note/ricetta.md", cut.Markup);
        Assert.Contains("Senza testo — solo consultabili (1)", cut.Markup);
        Assert.DoesNotContain("non è ancora pronta", cut.Markup);
        // The source folder is removed here because Dispose deletes only the KB folder.
        Directory.Delete(src, true);
    }

    [Fact]
    public async Task Explore_and_Gallery_reload_on_the_renderer_when_the_KB_changes()
    {
        await S<KbLoader>().ReloadAsync();
        var explore = _ctx.Render<Zenrelix.Ui.Components.Pages.Explore>();
        var gallery = _ctx.Render<Zenrelix.Ui.Components.Pages.Gallery>();
        // Adds a note and a second image on disk after both pages have rendered their first lists.
        File.WriteAllText(Path.Combine(_kb, "pompa.md"), "# Pompa di calore\n\nSbrinamento invernale.");
        File.Copy(Path.Combine(_kb, "foto.png"), Path.Combine(_kb, "quadro.png"));
        // Reads each page's private _all list by reflection to count the cards it holds right now.
        static int Cards(object page) => ((IReadOnlyCollection<Zenrelix.Ui.Abstractions.KbDocCard>)page.GetType()
            .GetField("_all", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!).Count;

        // The KB reloads on a background thread while the renderer is busy: the lists it renders stay as they are.
        await explore.InvokeAsync(() =>
        {
            // Runs the reload on a pool thread and blocks the dispatcher until it ends, so any
            // list update has to wait for the renderer.
            Task.Run(S<KbLoader>().ReloadAsync).Wait();
            // Still 3 and 1: neither list was changed from the background thread.
            Assert.Equal((3, 1), (Cards(explore.Instance), Cards(gallery.Instance)));
        });

        // Once the dispatcher is free, both pages pick up the change: the new note shows up and
        // the gallery has two images.
        explore.WaitForAssertion(() => Assert.Contains("Pompa di calore", explore.Markup));
        gallery.WaitForAssertion(() => Assert.Equal(2, gallery.FindAll(".gallery-cell").Count));
    }
}
