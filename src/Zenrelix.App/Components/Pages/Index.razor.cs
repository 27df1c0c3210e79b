using Zenrelix.App.Services;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;

namespace Zenrelix.App.Components.Pages;

public partial class Index
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private LlmFactory Llm { get; set; } = default!;
    [Inject] private KbLoader Loader { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Start from the most useful surface — the AI chat when it is usable, otherwise Explore.
        string route = Llm.IsConfigured && Loader.Kb?.Chat is not null ? "chat" : "explore";
        // replace keeps "/" out of history, so going back does not bounce through this redirect
        // again.
        Nav.NavigateTo(route, replace: true);
    }
}
