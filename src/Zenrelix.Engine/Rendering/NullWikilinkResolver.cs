namespace Zenrelix.Engine.Rendering;

/// <summary>Resolver that marks every wikilink as broken. Useful for previews/tests.</summary>
public sealed class NullWikilinkResolver : IWikilinkResolver
{
    /// <summary>
    /// Stateless shared instance.
    /// </summary>
    public static readonly NullWikilinkResolver Instance = new();

    /// <summary>
    /// Always null, so every wikilink renders with the broken class.
    /// </summary>
    public string? Resolve(string name) => null;
}
