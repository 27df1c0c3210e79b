using Zenrelix.Ui.Abstractions;

namespace Zenrelix.Companion.Services;

/// Il companion serve la knowledge base all'URL relativo `/kbfiles/{path}`.
public sealed class CompanionFileUrlProvider : IKbFileUrlProvider
{
    /// <summary>
    /// The path is appended unescaped, so it must already be URL-safe.
    /// </summary>
    public string ToFileUrl(string relativePath) => "/kbfiles/" + relativePath;
}
