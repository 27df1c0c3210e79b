namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// IEditPasswordStore - hash e salt della password locale per edit/download/delete documenti.
/// </summary>
public interface IEditPasswordStore
{
    /// <summary>
    /// Hash and Salt are both nullable and are kept as a pair; call Save after setting them.
    /// </summary>
    string? Hash { get; set; }
    string? Salt { get; set; }
    void Save();
}
