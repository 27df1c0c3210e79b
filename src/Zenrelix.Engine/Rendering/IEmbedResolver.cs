namespace Zenrelix.Engine.Rendering;

/// <summary>
/// Resolves an <c>![[image.png]]</c> target to the file on disk.
/// Risolve il percorso di un'immagine incorporata (`![[percorso|didascalia]]`)
/// nell'href finale.
/// </summary>
public interface IEmbedResolver
{
    /// <summary>App-relative path of the image, or <c>null</c> when unknown/ambiguous.</summary>
    /// <param name="target">Percorso dell'immagine indicato nell'embed.</param>
    /// <returns>Href risolto.</returns>
    string? ResolveImage(string target);
}
