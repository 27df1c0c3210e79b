namespace Zenrelix.Ui.Abstractions;

    /// <summary>
    /// Document card: area/type index item, favorite and recent sidebar
    /// element — one shape for modals and panels.
    /// <paramref name="Excerpt"/> is the search snippet when available.
    /// When <paramref name="IsLocal"/>, <paramref name="Slug"/> carries the
    /// <c>local/</c> prefix and the markdown page accepts it.
    /// </summary>
    public sealed record KbDocCard(
        string Slug,
        string Title,
        string Area,
        string Tipo,
        bool IsManual,
        bool IsLocal,
        string Excerpt,
        bool IsImage = false,
        bool HasProxy = false,
        string? FilePath = null,
        string? ProxySlug = null);
