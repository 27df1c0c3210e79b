namespace Zenrelix.Ui.Abstractions;

    /// <summary>
    /// Document-view payload. <paramref name="Html"/> is <b>safe finished
    /// HTML</b> (sanitized already inside the C# backends).
    /// When <paramref name="IsPdf"/>, <paramref name="PdfUrl"/> points to the
    /// proxy URL that serves the file. <paramref name="IsLocal"/> marks notes
    /// from the user's private archive.
    /// </summary>
    public sealed record KbDocView(string Title, bool IsPdf, string Html,
        string? PdfUrl, bool IsLocal = false, bool IsImage = false,
        string? ProxySlug = null, string? DrawingSlug = null);

    /// <summary>
    /// Editable source of a note for the AI authoring loop.
    /// Backends with authoring hand a complete note to the
    /// modal: area, type and body. IsLocal marks notes from the
    /// user's private archive.
    /// </summary>
    public sealed record NoteSource(string Slug, string Title, string Area,
        string Tipo, string Body, bool IsLocal);
