namespace Zenrelix.Ui.Abstractions;

    /// <summary>
    /// Search dropdown row. Return of <c>ISearchBackend.SearchAsync</c>.
    /// <paramref name="SnippetHtml"/> is <b>protected HTML</b>
    /// (<c>Highlighter.Markup</c> already applies the bold <c>&lt;mark&gt;</c> for
    /// matched terms and protects artifacts); the UI renders it with
    /// <c>MarkupString</c> and does not apply any escaping.
    /// <paramref name="IsLocal"/> marks hits from the user's private archive.
    /// </summary>
    public sealed record KbSearchHit(string Slug, string Title, string SnippetHtml,
        string Area, string Tipo, bool IsLocal = false);
