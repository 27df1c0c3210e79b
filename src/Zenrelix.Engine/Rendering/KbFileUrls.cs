using System.Net;
using System.Text.RegularExpressions;

namespace Zenrelix.Engine.Rendering;

/// <summary>
/// Helpers for the <c>data-kbfile</c> image handoff: the renderer emits placeholder
/// <c>&lt;img data-kbfile="rel/path.png"&gt;</c> tags, which the host turns into tags with a
/// real file URL in <c>src</c> before displaying the HTML.
/// </summary>
public static partial class KbFileUrls
{
    /// <summary>
    /// Matches whole opening img tags; attribute values containing "&gt;" would end the match
    /// early.
    /// </summary>
    [GeneratedRegex("<img\\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ImgTag();

    [GeneratedRegex(@"\ssrc\s*=", RegexOptions.IgnoreCase)]
    private static partial Regex HasSrc();

    [GeneratedRegex(@"\sdata-kbfile\s*=\s*(""(?<v>[^""]*)""|'(?<v>[^']*)')", RegexOptions.IgnoreCase)]
    private static partial Regex KbFileAttr();

    /// <summary>
    /// Swaps every <c>data-kbfile</c>-only <c>&lt;img&gt;</c> tag for a <c>src</c> built by
    /// <paramref name="toFileUrl"/> and escaped into the attribute. Tags that already carry a
    /// <c>src</c> are left untouched.
    /// </summary>
    public static string ComposeEmbedSrc(string html, Func<string, string> toFileUrl)
    {
        ArgumentNullException.ThrowIfNull(toFileUrl);
        // Fast exit leaves HTML with no placeholder untouched, including null or empty input.
        if (string.IsNullOrEmpty(html) || html.IndexOf("data-kbfile", StringComparison.OrdinalIgnoreCase) < 0)
            return html;

        return ImgTag().Replace(html, m =>
        {
            var tag = m.Value;
            // A tag that already has src is returned as is, so running this twice does not add a
            // second src.
            if (HasSrc().IsMatch(tag))
                return tag;
            var attr = KbFileAttr().Match(tag);
            if (!attr.Success)
                return tag;
            // The attribute value was HTML-escaped when written, so it is decoded before building
            // the URL.
            var rel = WebUtility.HtmlDecode(attr.Groups["v"].Value);
            if (rel.Length == 0)
                return tag;
            // The callback receives the path already segment-escaped, e.g. "img/my pic.png"
            // arrives as "img/my%20pic.png".
            var fileUrl = toFileUrl(EscapePath(rel));
            // Insert `src` right after `<img`, keeping every existing attribute intact.
            return tag[..4] + " src=\"" + WebUtility.HtmlEncode(fileUrl) + "\"" + tag[4..];
        });
    }

    /// <summary>
    /// Encodes a vault-relative path for a file URL: forward slashes,
    /// each segment URI-escaped; the separators stay so the WebView resolves them as
    /// intended.
    /// </summary>
    public static string EscapePath(string relativePath) =>
        string.Join('/', relativePath.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
}
