using System.Net;
using System.Text.RegularExpressions;
using Zenrelix.Engine.Ai;
using Zenrelix.Engine.Navigation;

namespace Zenrelix.Engine.Rendering;

/// <summary>
/// Turns an assistant answer's rendered HTML into clickable source links.
///
/// The displayed text carries plain <c>[N]</c> tokens. We post-process the rendered
/// HTML: for every <c>[N]</c> that matches a citation number, we wrap that token in a
/// link. A note citation opens the note page through the virtual host; a web citation
/// carries an absolute external <see cref="Citation.Url"/> and opens in a new window.
/// Image lookup and file URLs come in as plain delegates.
/// </summary>
public static partial class ChatHtml
{
    /// <summary>
    /// Splitting on a capture group keeps the pre and code segments in the output, so they can be
    /// copied back unchanged.
    /// </summary>
    [GeneratedRegex("(<pre[\\s\\S]*?</pre>|<code[\\s\\S]*?</code>)", RegexOptions.IgnoreCase)]
    private static partial Regex CodeBlockRegex();

    /// <summary>
    /// Up to three digits, so [1000] and longer never turn into a link.
    /// </summary>
    [GeneratedRegex("\\[(\\d{1,3})\\]")]
    private static partial Regex CiteRegex();

    /// <summary>
    /// Walk <paramref name="html"/> and turn every <c>[N]</c> token that appears in
    /// <paramref name="cites"/> into a link to the cited source. (<c>N</c> is the
    /// citation's display number.) Because the token is still visible as the link
    /// text, an answer that uses no citations gets no links and reads exactly as before.
    ///
    /// Text inside <c>&lt;pre&gt;</c> or <c>&lt;code&gt;</c> blocks is left untouched.
    ///
    /// <paramref name="imageOf"/> maps a cited slug to a repo-relative thumbnail path
    /// (or <c>null</c>); such a link renders the thumbnail next to the number so the
    /// reader sees which photo backs the claim. It is optional — with no delegate, and
    /// for any source without imagery, a link keeps its plain shape.
    /// </summary>
    public static string Linkify(
        string html, IReadOnlyList<Citation> cites,
        Func<string, string?>? imageOf = null, Func<string, string>? toFileUrl = null)
    {
        // With no citations the HTML is returned as is, skipping the split and rebuild.
        if (cites.Count == 0) return html;

        // ToDictionary throws if two citations share a number.
        var map = cites.ToDictionary(c => c.Number);
        var sb = new System.Text.StringBuilder(html.Length + 32);

        foreach (var segment in CodeBlockRegex().Split(html))
        {
            if (segment.StartsWith("<pre", StringComparison.OrdinalIgnoreCase) ||
                segment.StartsWith("<code", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(segment);
                continue;
            }

            var replaced = CiteRegex().Replace(segment, match =>
            {
                // Numbers that match no citation keep their original text, so bracketed figures in
                // prose stay as written.
                if (!int.TryParse(match.Groups[1].Value, out var n) || !map.TryGetValue(n, out var c))
                    return match.Value;

                // A web source carries its external address: link out to it directly.
                if (!string.IsNullOrEmpty(c.Url))
                {
                    // The external URL is HTML-encoded so quotes or ampersands in it cannot break
                    // out of the attribute.
                    return $"<a class=\"cite cite-web\" href=\"{WebUtility.HtmlEncode(c.Url)}\" " +
                           $"target=\"_blank\" rel=\"noopener\">[{n}]</a>";
                }

                var href = $"https://{HtmlTemplate.VirtualHost}/__note?name=" + Uri.EscapeDataString(c.Slug);

                // Land on the cited passage, not the top of a long note.
                var anchor = c.Page > 0 ? c.Page.ToString()
                    : string.IsNullOrEmpty(c.Heading) ? null : HeadingSlug.Make(c.Heading);
                if (anchor != null) href += "&anchor=" + Uri.EscapeDataString(anchor);

                // A thumbnail needs both delegates; without toFileUrl the lookup is never called.
                var src = toFileUrl is null ? null : imageOf?.Invoke(c.Slug);
                if (!string.IsNullOrEmpty(src))
                {
                    var thumb = WebUtility.HtmlEncode(toFileUrl!(KbFileUrls.EscapePath(src)));
                    return $"<a class=\"cite cite-photo\" href=\"{href}\">" +
                           $"<img class=\"cite-thumb\" src=\"{thumb}\" alt=\"\" loading=\"lazy\" decoding=\"async\">" +
                           $"[{n}]</a>";
                }

                return $"<a class=\"cite\" href=\"{href}\">[{n}]</a>";
            });

            sb.Append(replaced);
        }

        return sb.ToString();
    }
}
