using Microsoft.Extensions.AI;

namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// Factory che incapsula la scelta dell'LLM. Il chiamante non legge mai la chiave.
/// </summary>
public interface ILlmFactory
{
    /// <summary>
    /// Check IsConfigured before calling Create; Model and ProviderName describe the client that
    /// Create builds.
    /// </summary>
    bool IsConfigured { get; }
    string Model { get; }
    string ProviderName { get; }

    /// <summary>true se il modello accetta input immagine.</summary>
    bool SupportsImages { get; }

    /// <summary>Limite max output token del modello (null = non specificato).</summary>
    int? MaxOutputTokens { get; }

    /// <summary>
    /// Returns a Microsoft.Extensions.AI client, and the caller never handles the key.
    /// </summary>
    IChatClient Create();
}
