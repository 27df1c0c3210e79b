namespace Zenrelix.Ui.Services;

// Chrome delle pagine Documenti e Chat, condiviso via DI, sia sul Desktop che sul Web
// (un'istanza per processo: è stato d'interfaccia, non di dominio).
// La rotaia si apre su hover (CSS), quindi il suo stato non guida il layout.
// Il pannello a destra è stabile per pagina (Chat / NotaRead): aperto esplicito → carico.
public sealed class UiState
{
    /// <summary>
    /// Starts collapsed; the rail opens on hover, so this flag only records the explicit toggle.
    /// </summary>
    public bool RailCollapsed { get; private set; } = true;
    public bool ViewerOpen { get; private set; }
    public event Action? Changed;

    public void ToggleRail()
    {
        RailCollapsed = !RailCollapsed;
        Changed?.Invoke();
    }

    public void OpenViewer()
    {
        // Repeated opens or closes are no-ops and raise no Changed, avoiding redundant re-renders.
        if (ViewerOpen) return;
        ViewerOpen = true;
        Changed?.Invoke();
    }

    public void CloseViewer()
    {
        if (!ViewerOpen) return;
        ViewerOpen = false;
        Changed?.Invoke();
    }
}
