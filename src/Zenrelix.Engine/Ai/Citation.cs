namespace Zenrelix.Engine.Ai;

/// <summary>
/// A sourced reference attached to one claim in an answer. <paramref name="Number"/>
/// is the stable 1-based id shown to the model and as the chip badge; the remaining
/// fields locate the source for a link (Markdown) or a PDF viewer (which reads
/// Slug/Title/Page). All fields are plain values so the record serializes unchanged.
/// </summary>
public sealed record Citation(
    int Number,
    string Slug,
    string Title,
    string Heading,
    int Page = 0,
    string? Url = null);
