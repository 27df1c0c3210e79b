using System.Net;

namespace Zenrelix.Engine.Rendering;

/// <summary>
/// Wraps a rendered note body into a full HTML page. Stylesheets and scripts load
/// through the <c>appassets.local</c> virtual host so the host WebView resolves them.
/// </summary>
public static class HtmlTemplate
{
    /// <summary>The WebView virtual host that serves the app's assets.</summary>
    public const string VirtualHost = "appassets.local";

    /// <summary>Wrap a rendered body in an HTML document. Stylesheets live under <c>/css/</c>.</summary>
    public static string Wrap(string bodyHtml, string title)
    {
        // The title is encoded, but bodyHtml goes in unchanged, so callers must pass
        // already-rendered HTML.
        var escapedTitle = WebUtility.HtmlEncode(title);
        // Double-dollar raw string, so single braces in the script stay literal and only
        // double-brace holes are filled.
        return $$"""
<!DOCTYPE html>
<html lang="it">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <title>{{escapedTitle}}</title>
  <link rel="stylesheet" href="https://{{VirtualHost}}/css/zenrelix.css">
</head>
<body>
  <article class="note">
{{bodyHtml}}
  </article>
  <script src="https://{{VirtualHost}}/js/mermaid.min.js"></script>
  <script>
    try {
      mermaid.initialize({ startOnLoad: false, securityLevel: 'loose', theme: 'default' });
      mermaid.run();
    } catch (e) { console.error('mermaid', e); }
  </script>
</body>
</html>
""";
    }
}
