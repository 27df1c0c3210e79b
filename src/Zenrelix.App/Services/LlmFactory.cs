/*
 * Builds chat clients from the app configuration. The configured provider selects catalog info,
 * base URL, key and model, and Create wraps either an Anthropic client or an OpenAI-compatible
 * client with function invocation.
 */
using Zenrelix.Ui.Abstractions;
using Anthropic.SDK;
using Microsoft.Extensions.AI;
using OpenAI;

namespace Zenrelix.App.Services;

public sealed class LlmFactory : ILlmFactory
{
    private readonly AppConfig _config;

    public LlmFactory(AppConfig config)
    {
        _config = config;
    }

    public string ProviderName => _config.AiProvider.ToString();
    public bool SupportsImages => AiCatalog.Info(_config.AiProvider).HasVision;
    public int? MaxOutputTokens => AiCatalog.MaxOutputTokens(_config.AiProvider, Model);

    public string Model
    {
        get
        {
            var p = _config.AiProvider;
            // A blank or whitespace model setting counts as unset, so the catalog default for the
            // provider applies.
            if (!string.IsNullOrWhiteSpace(_config.AiModel)) return _config.AiModel;
            return AiCatalog.DefaultModel(p);
        }
    }

    /// <summary>
    /// A provider that needs no key counts as configured; otherwise a stored key for it must exist.
    /// </summary>
    public bool IsConfigured => !AiCatalog.Info(_config.AiProvider).NeedsKey
                                || SecureKeyStore.Has(_config.AiProvider);

    public IChatClient Create()
    {
        var p = _config.AiProvider;
        var info = AiCatalog.Info(p);
        var baseUrl = string.IsNullOrWhiteSpace(_config.AiBaseUrl) ? info.DefaultBaseUrl : _config.AiBaseUrl;
        var key = info.NeedsKey ? SecureKeyStore.Load(p) : null;

        IChatClient client;
        if (p == AiProvider.Anthropic)
        {
            client = new AnthropicClient(key ?? "").Messages;
        }
        else
        {
            var options = new OpenAIClientOptions { Endpoint = new Uri(baseUrl) };
            // Keyless OpenAI-compatible endpoints still get a non-empty placeholder credential.
            var openAi = new OpenAIClient(new System.ClientModel.ApiKeyCredential(string.IsNullOrEmpty(key) ? "not-needed" : key), options);
            client = openAi.GetChatClient(Model).AsIChatClient();
        }

        // Function invocation middleware runs the tool calls the model requests.
        return new ChatClientBuilder(client)
            .UseFunctionInvocation()
            .Build();
    }
}
