namespace Zenrelix.Engine.Rendering;

/// <summary>Resolves an <c>![[image.png]]</c> target to the file on disk.</summary>
public interface IEmbedResolver
{
    /// <summary>App-relative path of the image, or <c>null</c> when unknown/ambiguous.</summary>
    string? ResolveImage(string target);
}
