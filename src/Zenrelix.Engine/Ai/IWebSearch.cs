namespace Zenrelix.Engine.Ai;

/// Un risultato del web: titolo, URL cliccabile e breve estratto
public sealed record WebHit(string Title, string Url, string Snippet);

/// Provider di ricerca web usato dal tool search_web.
public interface IWebSearch
{
    /// True se il provider è configurato.
    bool IsEnabled { get; }

    /// Etichetta del provider.
    string ProviderLabel { get; }

    /// Cerca sul web e restituisce al più maxResults risultati.
    Task<IReadOnlyList<WebHit>> SearchAsync(string query, int maxResults, CancellationToken ct = default);
}

/// Implementazione usata quando il provider non è configurato:
/// non restituisce risultati e il tool search_web avvisa l'utente di
/// abilitare la ricerca dalle Impostazioni anziché lanciare eccezioni.
public sealed class NullWebSearch : IWebSearch
{
    /// <summary>
    /// Always disabled, so search_web stops at the configuration notice and SearchAsync is never
    /// reached through the tool.
    /// </summary>
    public bool IsEnabled => false;
    public string ProviderLabel => "";
    public Task<IReadOnlyList<WebHit>> SearchAsync(string query, int maxResults, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<WebHit>>(Array.Empty<WebHit>());
}
