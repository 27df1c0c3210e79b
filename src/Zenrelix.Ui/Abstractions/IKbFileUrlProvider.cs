namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// Turns paths relative to the knowledge base into URLs, so the UI never builds platform-specific
/// file paths itself.
/// </summary>
public interface IKbFileUrlProvider
{
    /// <summary>Converte un path relativo (es. "_illustrations/bands/x.webp") in URL cross-platform.</summary>
    string ToFileUrl(string relativePath);
}
