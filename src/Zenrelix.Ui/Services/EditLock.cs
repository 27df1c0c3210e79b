using System.Security.Cryptography;
using System.Text;
using Zenrelix.Ui.Abstractions;

namespace Zenrelix.Ui.Services;

/// <summary>
/// Blocco casereccio delle operazioni di editing (crea/modifica nota): password impostabile
/// dall'utente al primo edit, memorizzata HASHATA (PBKDF2-SHA256 + sale casuale).
/// Barriera contro le modifiche accidentali, non un meccanismo di sicurezza forte. Sblocco per sessione.
/// </summary>
public sealed class EditLock
{
    private const int Iterations = 100_000;
    private readonly IEditPasswordStore _store;

    public EditLock(IEditPasswordStore store) => _store = store;

    /// <summary>
    /// An empty hash counts as no password, so the first edit sets one instead of unlocking.
    /// </summary>
    public bool IsSet => !string.IsNullOrEmpty(_store.Hash);
    public bool IsUnlocked { get; private set; }

    public event Action? Changed;
    public event Action? UnlockRequested;   // l'UI mostra il popup di sblocco

    public void RequestUnlock() => UnlockRequested?.Invoke();

    public void SetPassword(string password)
    {
        // A new 16-byte random salt is generated on every set, so setting the same password twice
        // stores different hashes.
        var salt = RandomNumberGenerator.GetBytes(16);
        _store.Salt = Convert.ToBase64String(salt);
        _store.Hash = Convert.ToBase64String(Derive(password, salt));
        _store.Save();
        // Setting the password also unlocks the current session.
        IsUnlocked = true;
        Changed?.Invoke();
    }

    public bool Unlock(string password)
    {
        // Fails closed when no password or salt is stored.
        if (!IsSet || _store.Salt is null) return false;
        var salt = Convert.FromBase64String(_store.Salt);
        var expected = Convert.FromBase64String(_store.Hash!);
        // Constant-time comparison, so the time taken does not show how many bytes match.
        var ok = CryptographicOperations.FixedTimeEquals(Derive(password, salt), expected);
        if (ok)
        {
            IsUnlocked = true;
            Changed?.Invoke();
        }
        return ok;
    }

    public void Lock()
    {
        IsUnlocked = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// 100,000 iterations of PBKDF2-SHA256 producing 32 bytes; changing any of these values
    /// invalidates stored hashes.
    /// </summary>
    private static byte[] Derive(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
}
