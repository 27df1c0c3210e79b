namespace Zenrelix.Ui.Abstractions;

/// <summary>Identificativo dispositivo per scoping conversazioni chat.</summary>
public interface IChatDevice
{
    /// <summary>
    /// Ritorna un id stabile su questa installazione dell'app.
    /// </summary>
    Task<string> GetDeviceIdAsync();
}
