using System.Collections.Generic;
using System.Linq;

namespace Zenrelix.Engine.Content;

/// <summary>
/// Filtra i documenti da mostrare come <i>regole</i> nelle liste e nel catalogo. Un manuale (pdf) con una
/// pagina wiki che lo racconta non va mostrato anche nella lista delle regole: si cita solo la wiki.
/// Il pdf resta nel <see cref="DocIndex"/> (per risolvere i link) e nel grafo, ma è escluso dalle liste/catalogo.
/// </summary>
public static class DocListing
{
    /// <summary>
    /// Hides only PDFs that have a proxy page; images with a proxy and all markdown documents stay
    /// visible.
    /// </summary>
    public static IEnumerable<KbDocument> Visible(IEnumerable<KbDocument> docs)
        => docs.Where(d => d.Kind != DocKind.Pdf || !d.HasProxy);
}
