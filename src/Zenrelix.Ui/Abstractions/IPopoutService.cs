namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// IPopoutService - apre un documento in una finestra separata.
/// </summary>
public interface IPopoutService
{
    bool CanPopout { get; }

    void Open(string slug, string title);
    /// <summary>
    /// left and top are nullable, so the window position is optional; page picks the page to open
    /// at.
    /// </summary>
    void OpenAt(string slug, string title, int page, double? left = null, double? top = null);
    /// <summary>
    /// Takes screen coordinates and reports whether that point lies outside the main window.
    /// </summary>
    bool IsOutsideMainWindow(double screenX, double screenY);
}
