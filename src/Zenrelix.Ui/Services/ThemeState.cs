/*
 * Tracks dark mode, starting from the store's saved value. Toggle flips the flag, writes it back
 * and saves before raising Changed.
 */
using Zenrelix.Ui.Abstractions;

namespace Zenrelix.Ui.Services;

public sealed class ThemeState
{
    private readonly IThemeStore _store;

    public bool IsDark { get; private set; }
    public event Action? Changed;

    public ThemeState(IThemeStore store)
    {
        _store = store;
        IsDark = store.IsDark;
    }

    public void Toggle()
    {
        IsDark = !IsDark;
        _store.IsDark = IsDark;
        _store.Save();
        Changed?.Invoke();
    }
}
