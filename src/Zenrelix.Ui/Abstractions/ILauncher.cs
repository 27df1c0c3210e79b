namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// Opens links outside the app, in the system browser.
/// </summary>
public interface ILauncher
{
    /// <summary>Apre un URL (http/https) nel browser di sistema.</summary>
    Task OpenExternalAsync(string url);
}
