namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// Telemetria chat: registra i token in/out per provider, modello e conversazione.
/// </summary>
public interface IChatTelemetry
{
    /// <summary>
    /// Records one exchange's token counts, tied to the provider, the model and the conversation
    /// id.
    /// </summary>
    void Record(string provider, string model, int tokensIn, int tokensOut, string convId);
}
