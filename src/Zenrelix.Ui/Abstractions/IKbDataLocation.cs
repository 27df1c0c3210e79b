namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// Directory dati locali dell'utente del client corrente.
/// </summary>
public interface IKbDataLocation
{
    /// <summary>
    /// The folder for the current client user's local data.
    /// </summary>
    string DataDir { get; }
}
