/*
 * Immutable record carrying an image URL, a caption and a proxy slug.
 */
namespace Zenrelix.Ui.Services
{
    public sealed record ImageOpenRequest(string Url, string Caption, string ProxySlug);
}
