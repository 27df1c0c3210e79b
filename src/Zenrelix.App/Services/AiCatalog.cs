/*
 * Provides a static table of supported AI providers. Each entry holds a display label, a default
 * endpoint, whether a key is needed, whether the endpoint can be edited, suggested models and a
 * vision flag. Info finds an entry by enum value, and DefaultModel takes the first listed model.
 * MaxOutputTokens returns a per-request output cap only for the Anthropic provider, reading a
 * case-insensitive table and falling back to 8192 for unknown models.
 */
using Microsoft.Extensions.AI;

namespace Zenrelix.App.Services;

/// <summary>Catalogo dei provider supportati: label, endpoint di default,
/// modelli suggeriti.</summary>
public sealed record AiProviderInfo(
    AiProvider Provider, string Label, string DefaultBaseUrl,
    bool NeedsKey, bool EndpointEditable, IReadOnlyList<string> Models,
    bool HasVision = false);

public static class AiCatalog
{
    public const string Custom = "Altro (manuale)…";

    public static readonly IReadOnlyList<AiProviderInfo> Providers =
    [
        new(AiProvider.DeepSeek, "DeepSeek", "https://api.deepseek.com/v1", true, false,
            ["deepseek-v4-flash", "deepseek-v4-pro"]),
        new(AiProvider.OpenAi, "OpenAI", "https://api.openai.com/v1", true, true,
            ["gpt-5.1", "gpt-5.1-mini", "gpt-4.1", "gpt-4o"],
            HasVision: true),
        new(AiProvider.Anthropic, "Anthropic (Claude)", "https://api.anthropic.com", true, false,
            ["claude-opus-4-8", "claude-sonnet-4-6", "claude-haiku-4-5"],
            HasVision: true),
        new(AiProvider.Gemini, "Google Gemini", "https://generativelanguage.googleapis.com/v1beta/openai", true, false,
            ["gemini-2.5-pro", "gemini-2.5-flash", "gemini-2.0-flash"],
            HasVision: true),
        new(AiProvider.Ollama, "Ollama (locale)", "http://localhost:11434/v1", false, true,
            ["llama3.2", "qwen2.5", "mistral", "phi4"]),
    ];

    /// <summary>
    /// First throws InvalidOperationException for an enum value with no entry, so every AiProvider
    /// passed here must appear in Providers. DefaultModel also relies on each entry listing at
    /// least one model.
    /// </summary>
    public static AiProviderInfo Info(AiProvider p) => Providers.First(x => x.Provider == p);
    public static string DefaultModel(AiProvider p) => Info(p).Models[0];

    /// <summary>Limite di token di output per richiesta, per i provider che
    /// richiedono di dichiararlo (Anthropic). <c>null</c> = non applicabile.
    /// Per i modelli non in tabella si usa un valore di ripiego.</summary>
    public static int? MaxOutputTokens(AiProvider provider, string model)
    {
        // Every other provider gets null, meaning no output cap is declared.
        if (provider != AiProvider.Anthropic) return null;
        // A null model is replaced by an empty string, which matches no key and so gets the
        // fallback. Lookup ignores case, so "CLAUDE-HAIKU-4-5" yields 64,000 and an unlisted name
        // yields 8192.
        return AnthropicMaxOutput.TryGetValue(model ?? "", out int cap) ? cap : AnthropicMaxOutputFallback;
    }

    private const int AnthropicMaxOutputFallback = 8192;

    private static readonly IReadOnlyDictionary<string, int> AnthropicMaxOutput =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["claude-opus-4-8"]   = 128_000,
            ["claude-sonnet-4-6"] = 128_000,
            ["claude-haiku-4-5"]  =  64_000,
        };
}
