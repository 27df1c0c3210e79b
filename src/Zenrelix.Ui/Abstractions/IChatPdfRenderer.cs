namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// Render PDF da HTML page. Implementazione platform-specific.
/// </summary>
public interface IChatPdfRenderer
{
    /// <summary>
    /// Render HTML document in PDF.
    /// </summary>
    Task<byte[]> RenderAsync(string html);
}
