// Stand-in for the NuGet package Anthropic.SDK, which the package feed does not serve. It holds only
// the members Zenrelix calls (AnthropicClient(APIAuthentication), .Messages as an IChatClient, an
// APIAuthentication made from a string) and hands each call on to the served official package
// Anthropic, through its IChatClient adapter.
using Microsoft.Extensions.AI;

namespace Anthropic.SDK;

/// <summary>Credenziale dell'API Anthropic: la API key.</summary>
public sealed class APIAuthentication(string apiKey)
{
    public string ApiKey { get; } = apiKey;

    public static implicit operator APIAuthentication(string apiKey) => new(apiKey);
}

public sealed class AnthropicClient(APIAuthentication auth)
{
    /// <summary>Messages API come IChatClient: il modello arriva da ChatOptions.ModelId di ogni richiesta.</summary>
    public IChatClient Messages { get; } = new global::Anthropic.AnthropicClient { ApiKey = auth.ApiKey }.AsIChatClient();
}
