/*
 * Immutable record pairing an area family name and index with a color and a count.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Zenrelix.Ui.Services;

namespace Zenrelix.Ui.Services
{
    public sealed record GraphAreaLegendEntry(string Family, int Index, string Color, int Count);
}
