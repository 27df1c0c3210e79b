using Zenrelix.Ui.Abstractions;

namespace Zenrelix.App.Services;

/// <summary>Tema scuro/chiaro persistito nel config.json.</summary>
public sealed class AppConfigThemeStore(AppConfig config) : IThemeStore
{
    /// <summary>
    /// The setter changes memory only; Save writes the whole config.json, including every other
    /// setting.
    /// </summary>
    public bool IsDark { get => config.DarkTheme; set => config.DarkTheme = value; }
    public void Save() => config.Save();
}

/// <summary>Hash e salt della password di modifica persistiti nel config.json.</summary>
public sealed class AppConfigEditPasswordStore(AppConfig config) : IEditPasswordStore
{
    /// <summary>
    /// The hash and salt are set separately and persisted only when Save is called.
    /// </summary>
    public string? Hash { get => config.EditPasswordHash; set => config.EditPasswordHash = value; }
    public string? Salt { get => config.EditPasswordSalt; set => config.EditPasswordSalt = value; }
    public void Save() => config.Save();
}
