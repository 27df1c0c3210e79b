namespace Zenrelix.Engine.Rendering;

/// <summary>
/// Risolve il percorso di un'immagine incorporata (`![[percorso|didascalia]]`)
/// nell'href finale.
/// </summary>
public interface IEmbedResolver
{
    /// Percorso dell'immagine indicato nell'embed.
    /// <returns>Href risolto.</returns>
    string ResolveImage(string target);
}
