namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// Share di un manuale.
/// </summary>
public interface IShareService
{
    /// <summary>
    /// When false, the platform has no manual sharing and ShareAsync should not be offered.
    /// </summary>
    bool CanShare { get; }
    /// <summary>Restituisce URL pubblico del documento condiviso.</summary>
    Task<string> ShareAsync(string slug, string title);
}
