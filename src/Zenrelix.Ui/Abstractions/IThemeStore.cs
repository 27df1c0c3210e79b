namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// IThemeStore - preferenza tema chiaro/scuro persistita.
/// </summary>
public interface IThemeStore
{
    /// <summary>
    /// The value persists only after Save.
    /// </summary>
    bool IsDark { get; set; }
    void Save();
}
