using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using YamlDotNet.Serialization;

namespace Zenrelix.Engine.Content;

/// <summary>
/// Guarantees a Markdown note carries the YAML frontmatter the corpus needs for
/// indexing (<c>title</c>, <c>tipo</c>, and <c>area</c> when a folder cluster
/// provides one). Pure string logic; the caller owns I/O and flags.
/// </summary>
public static class MdFrontmatter
{
    /// <summary>Default <c>tipo</c> for a note that has no frontmatter yet.</summary>
    public const string DefaultTipo = "nota";

    private static readonly ISerializer Yaml = new SerializerBuilder().WithNewLine("\n").Build();

    /// <summary>
    /// One <c>key: value</c> frontmatter line; the value is quoted where ':' or '#' would change
    /// how the YAML reads back.
    /// </summary>
    public static string Line(string key, string value) =>
        Yaml.Serialize(new Dictionary<string, string> { [key] = value });

    /// <summary>
    /// Returns <paramref name="content"/> unchanged when it already opens with a
    /// frontmatter block; otherwise returns a new string with a frontmatter block
    /// prepended, leaving the original body byte-for-byte intact. Pure — no I/O.
    /// </summary>
    /// <param name="relPathFromRoot">
    /// Path of the note relative to the KB root (slash or backslash separators).
    /// Used to derive the default <c>area</c> (the immediate parent folder).
    /// </param>
    public static string Ensure(string relPathFromRoot, string content)
    {
        // Any existing block, even one with malformed YAML, counts as present, so this never adds
        // a second header.
        if (Frontmatter.HasBlock(content))
        {
            return content;
        }

        string normalized = relPathFromRoot.Replace('\\', '/');
        string? area = DeriveArea(normalized);
        string fileStem = Path.GetFileNameWithoutExtension(normalized);

        // Resolve the title from the parsed note, falling back to the file stem.
        (IReadOnlyDictionary<string, object> front, string body) = Frontmatter.Parse(content);
        string title = FolderDocumentSource.ResolveTitle(
            front,
            body,
            fileStem);

        var sb = new StringBuilder();
        sb.Append("---\n");
        sb.Append(Line("title", title));
        if (area is not null)
        {
            sb.Append("area: ").Append(area).Append('\n');
        }

        sb.Append("tipo: ").Append(DefaultTipo).Append('\n');
        sb.Append("---\n\n");
        // The original content follows the blank line verbatim, so the body is unchanged apart
        // from the added prefix.
        sb.Append(content);

        return sb.ToString();
    }

    private static string? DeriveArea(string relPath)
    {
        string[] parts = relPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A note at the root, such as "x.md", has no parent folder and gets no area line. For
        // "impianti/audio/x.md" the area is "audio".
        if (parts.Length < 2)
        {
            return null;
        }

        return parts[^2];
    }
}
