/*
 * Renders the main navigation rail and, on demand, a modal with a QR code for the companion web
 * server. Some links appear only in certain states: the chat link needs a loaded archive with
 * chat, and the editing and archive links need the edit lock to be open. The lock, theme and
 * companion services raise Changed events, which this component subscribes to when it initializes
 * and unsubscribes from on Dispose, so it re-renders when any of them changes. The two private
 * flags hold the state that is local to the modal: whether it is open, and whether the address has
 * just been copied.
 */
namespace Zenrelix.App.Components;

using Zenrelix.App.Services;
using Zenrelix.Companion;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

/// <summary>Navigazione primaria — rail a icone.</summary>
public class Rail : ComponentBase, IDisposable
{
    [Inject] private CompanionServer Companion { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private EditLock Lock { get; set; } = null!;
    [Inject] private UiState Ui { get; set; } = null!;
    [Inject] private ThemeState Theme { get; set; } = null!;
    [Inject] private KbLoader Loader { get; set; } = null!;
    /// <summary>
    /// _showQr decides whether the modal is rendered. _copied switches the copy button's label to
    /// the confirmation text.
    /// </summary>
    private bool _showQr, _copied;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "rail");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "rail-toggle");
        // The click runs through an EventCallback bound to this component, so the component
        // re-renders afterwards and the title below reflects the new RailCollapsed value.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Ui.ToggleRail));
        builder.AddAttribute(5, "title", Ui.RailCollapsed ? "Espandi menu" : "Comprimi menu");
        builder.AddMarkupContent(6, "☰");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n\r\n    ");
        builder.AddMarkupContent(8, "<div class=\"rail-brand\"><span class=\"rail-mark\">ZenreLix</span></div>\r\n\r\n    ");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "rail-group");
        builder.AddMarkupContent(11, "<div class=\"rail-overline\">Naviga</div>");
        // If no archive is loaded (Kb is null), or the loaded one has no Chat, the chat link is
        // left out.
        if (Loader.Kb?.Chat is not null)
            NavItem(builder, 12, "chat", "✦", "Chat");
        // Each NavItem call takes six sequence numbers, seq to seq+5. That is why the numbers step
        // by 6 (12, 18, 25…) with markup filling the gaps. Adding a link means renumbering so the
        // ranges stay distinct.
        NavItem(builder, 18, "search", "⌕", "Cerca");
        builder.AddMarkupContent(24, "\r\n        ");
        NavItem(builder, 25, "explore", "▦", "Esplora");
        builder.AddMarkupContent(31, "\r\n        ");
        NavItem(builder, 32, "gallery", "▣", "Galleria");
        builder.AddMarkupContent(38, "\r\n        ");
        NavItem(builder, 39, "graph", "⬡", "Grafo");
        builder.AddMarkupContent(45, "\r\n        ");
        NavItem(builder, 46, "reader", "▤", "Lettura");
        // The drafting link needs both an open lock and an archive with chat. The
        // archive-management link below needs only the open lock.
        if (Lock.IsUnlocked && Loader.Kb?.Chat is not null)
            NavItem(builder, 52, "notes", "✎", "Redazione");
        if (Lock.IsUnlocked)
            NavItem(builder, 58, "init", "⧉", "Gestisci archivio");
        builder.CloseElement();

        builder.AddMarkupContent(64, "\r\n\r\n    <div class=\"rail-spacer\"></div>");
        // The badge, and with it the only way to open the QR modal, appears only while the
        // companion server reports Running.
        if (Companion.Running)
        {
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "class", "rail-badge");
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenQr));
            builder.AddAttribute(68, "title", "Companion web attivo — mostra il QR per il telefono");
            builder.AddMarkupContent(69, "<span class=\"rail-ico rail-badge-ico\"><svg width=\"17\" height=\"17\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M5 12.5a9 9 0 0 1 14 0\"></path><path d=\"M8 15.5a5 5 0 0 1 8 0\"></path><circle cx=\"12\" cy=\"18.6\" r=\"1.1\"></circle></svg>\r\n                <span class=\"rail-badge-dot\"></span></span>\r\n            ");
            builder.AddMarkupContent(70, "<span class=\"rail-label\">Companion</span>");
            builder.CloseElement();
        }
        NavItem(builder, 71, "stats", "▥", "Statistiche");
        builder.AddMarkupContent(77, "\r\n    ");
        NavItem(builder, 78, "settings", "⚙", "Impostazioni");
        builder.AddMarkupContent(84, "\r\n    ");

        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "class", "rail-lock");
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLock));
        builder.AddAttribute(88, "title", "Modalità modifica");
        builder.OpenElement(89, "span");
        builder.AddAttribute(90, "class", "rail-ico");
        // The icon and the label both come from IsUnlocked at render time. The Lock.Changed
        // subscription re-renders them when the lock changes elsewhere.
        builder.AddContent(91, Lock.IsUnlocked ? "🔓" : "🔒");
        builder.CloseElement();
        builder.OpenElement(92, "span");
        builder.AddAttribute(93, "class", "rail-label");
        builder.AddContent(94, Lock.IsUnlocked ? "Sbloccato" : "Bloccato");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(95, "\r\n    ");

        builder.OpenElement(96, "button");
        builder.AddAttribute(97, "class", "rail-theme");
        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.OpenElement(99, "span");
        builder.AddAttribute(100, "class", "rail-ico");
        builder.AddContent(101, Theme.IsDark ? "☀" : "☾");
        builder.CloseElement();
        builder.OpenElement(102, "span");
        builder.AddAttribute(103, "class", "rail-label");
        builder.AddContent(104, Theme.IsDark ? "Chiaro" : "Scuro");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The backdrop and the modal are rendered after the nav closes, so they are siblings of
        // the rail, not children. The primary URL and the LAN list are read once per render.
        if (_showQr)
        {
            string primary = Companion.PrimaryUrl;
            IReadOnlyList<string> urls = Companion.LanUrls();

            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "companion-qr-backdrop");
            // Clicking the backdrop closes the modal, just like the × button.
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showQr = false));
            builder.CloseElement();
            builder.AddMarkupContent(108, "\r\n    ");

            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "companion-qr-modal");
            builder.AddAttribute(111, "role", "dialog");
            builder.AddAttribute(112, "aria-label", "Companion web");

            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "companion-qr-head");
            builder.AddMarkupContent(115, "<span class=\"companion-qr-title\">Companion web attivo</span>\r\n            ");
            builder.OpenElement(116, "button");
            builder.AddAttribute(117, "class", "companion-qr-x");
            builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showQr = false));
            builder.AddAttribute(119, "title", "Chiudi");
            builder.AddAttribute(120, "aria-label", "Chiudi");
            builder.AddMarkupContent(121, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(122, "\r\n        ");

            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "companion-qr-svg");
            builder.OpenElement(125, "img");
            builder.AddAttribute(126, "src", Qr.DataUri(primary));
            builder.AddAttribute(127, "alt", "QR per " + primary);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(128, "\r\n        ");

            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "companion-qr-url");
            builder.AddContent(131, primary);
            builder.CloseElement();
            builder.AddMarkupContent(132, "\r\n        ");

            builder.OpenElement(133, "button");
            builder.AddAttribute(134, "class", "companion-qr-copy");
            // The lambda captures the primary value from this render, so it copies the address
            // that is currently on screen.
            builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyUrl(primary)));
            // The label stays "Copiato ✓" until the modal is reopened, because OpenQr clears
            // _copied.
            builder.AddContent(136, _copied ? "Copiato ✓" : "Copia indirizzo");
            builder.CloseElement();
            builder.AddMarkupContent(137, "\r\n        ");
            builder.AddMarkupContent(138, "<p class=\"companion-qr-hint\">Inquadra il QR col telefono — stessa rete Wi‑Fi.</p>");

            // If the server is not bound to all interfaces, a warning replaces the list of other
            // addresses. Otherwise the list appears only when LanUrls returns more than one entry.
            if (!Companion.BindAll)
            {
                builder.AddMarkupContent(139, "<p class=\"companion-qr-warn\">⚠ Raggiungibile solo da questo PC. Per il telefono, abilita «Raggiungibile dalla LAN» nelle Impostazioni.</p>");
            }
            else if (urls.Count > 1)
            {
                builder.OpenElement(140, "details");
                builder.AddAttribute(141, "class", "companion-qr-alt");
                builder.OpenElement(142, "summary");
                builder.AddContent(143, "Altri indirizzi (");
                // This counts every address after the first, which the loop below lists. For
                // example, 3 URLs show "Altri indirizzi (2)" and two code elements.
                builder.AddContent(144, urls.Count - 1);
                builder.AddContent(145, ")");
                builder.CloseElement();
                foreach (var url in urls.Skip(1))
                {
                    builder.OpenElement(146, "code");
                    builder.AddContent(147, url);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Emits a NavLink with the rail-item class. NavLink adds its active class when the current URL
    /// matches href. The icon and label are inserted as raw markup, so the strings passed in are
    /// treated as HTML.
    /// </summary>
    private static void NavItem(RenderTreeBuilder builder, int seq, string href, string icon, string label)
    {
        builder.OpenComponent<NavLink>(seq);
        builder.AddComponentParameter(seq + 1, "class", "rail-item");
        builder.AddComponentParameter(seq + 2, "href", href);
        builder.AddAttribute(seq + 3, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(seq + 4, $"<span class=\"rail-ico\">{icon}</span>");
            b.AddMarkupContent(seq + 5, $"<span class=\"rail-label\">{label}</span>");
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Each subscription here has a matching removal in Dispose. Without the removals, any of
        // these services that outlives the component would keep calling OnChanged on it after
        // disposal.
        Theme.Changed += OnChanged;
        Lock.Changed += OnChanged;
        Companion.Changed += OnChanged;
    }

    /// <summary>
    /// Clears _copied first, so reopening the modal does not show a confirmation left over from an
    /// earlier copy.
    /// </summary>
    private void OpenQr() { _copied = false; _showQr = true; }

    private async Task CopyUrl(string url)
    {
        // If the clipboard call throws, the exception is swallowed and _copied stays false, so the
        // button keeps its "Copia indirizzo" label.
        try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", url); _copied = true; } catch { /* niente clipboard */ }
    }

    private async Task ToggleTheme()
    {
        // Toggling before the JS call means setTheme receives the new IsDark value.
        Theme.Toggle();
        await JS.InvokeVoidAsync("zenrelix.setTheme", Theme.IsDark);
    }
    private void ToggleLock()
    {
        // Locking happens directly. Unlocking goes through RequestUnlock, and the UI updates when
        // Lock raises Changed.
        if (Lock.IsUnlocked) Lock.Lock(); else Lock.RequestUnlock();
    }
    /// <summary>
    /// The events can be raised outside the renderer's dispatcher. InvokeAsync runs StateHasChanged
    /// on it, which Blazor requires.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    public void Dispose()
    {
        Theme.Changed -= OnChanged;
        Lock.Changed -= OnChanged;
        Companion.Changed -= OnChanged;
    }
}
