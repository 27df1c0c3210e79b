using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Zenrelix.Ui.Components;

/// <summary>
/// Interruttore figure / descrizione / entrambi nella barra di lettura: la
/// preferenza vale per tutte le tavole (ReaderState) e si ricorda tra le
/// sessioni (localStorage).
/// </summary>
public partial class TavolaSwitch : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ReaderState State { get; set; } = null!;

    private static readonly (TavolaView View, string Label, string Hint)[] Options =
    {
        (TavolaView.Tavola, "Tavola", "Mostra il disegno"),
        (TavolaView.Descrizione, "Descrizione", "Mostra la descrizione della tavola"),
        (TavolaView.Entrambi, "Entrambi", "Disegno sopra, descrizione sotto"),
    };

    protected override void OnInitialized() => State.Changed += OnChanged;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag lives in ReaderState, so the saved choice is read once for all switch instances
        // rather than once per render or component.
        if (State.TavolaViewRestored) return;
        // Set before the await so a render that overlaps the JS call doesn't start a second read.
        State.TavolaViewRestored = true;

        try
        {
            var saved = await JS.InvokeAsync<string>("zenrelix.tavolaViewGet");
            // A missing or unrecognised saved value fails TryParse and leaves the current view
            // unchanged.
            if (Enum.TryParse<TavolaView>(saved, out var view)) State.SetTavolaView(view);
        }
        catch { /* JS/localStorage non disponibili: vale il default */ }
    }

    private async Task SetAsync(TavolaView view)
    {
        // The state changes first, so the view switches even if saving to localStorage fails.
        State.SetTavolaView(view);
        try { await JS.InvokeVoidAsync("zenrelix.tavolaViewSet", view.ToString()); }
        catch { /* localStorage non disponibile: solo per la sessione */ }
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => State.Changed -= OnChanged;
}
