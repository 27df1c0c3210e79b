namespace Zenrelix.Engine.Navigation;

/// <summary>A row in the vault-wide navigation tree: a folder header or a note.</summary>
public sealed class NavNode
{
    /// <summary>
    /// For folders this is the path segment, for notes the document title.
    /// </summary>
    public required string Label { get; init; }

    /// <summary>Slug of the note; <c>null</c> for folder/group headers.</summary>
    public string? Slug { get; init; }

    public bool IsFolder => Slug is null;

    public List<NavNode> Children { get; } = [];
}
