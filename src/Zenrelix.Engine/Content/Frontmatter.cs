using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace Zenrelix.Engine.Content;

/// <summary>
/// Parses the YAML frontmatter of a knowledge-base Markdown note: a leading
/// <c>--- … ---</c> block deserialized into a string-keyed map, with the
/// remaining text returned separately as the body.
/// </summary>
public static class Frontmatter
{
    private static readonly IDeserializer Yaml = new DeserializerBuilder().Build();
    private static readonly IReadOnlyDictionary<string, object> Empty =
        new Dictionary<string, object>();

    /// <summary>
    /// Splits <paramref name="text"/> into its frontmatter dictionary and body.
    /// </summary>
    /// <returns>
    /// A tuple whose <c>Front</c> is never <c>null</c> (empty when no frontmatter
    /// or the YAML is malformed) and whose <c>Body</c> is the text without the
    /// frontmatter block.
    /// </returns>
    public static (IReadOnlyDictionary<string, object> Front, string Body) Parse(string text)
    {
        // Normalize line endings so '\r\n' files round-trip identically. This is
        // why the body is computed from this normalized copy, not the original.
        string s = text.Replace("\r\n", "\n").Replace("\r", "\n");

        // Frontmatter requires the very first line to be exactly "---".
        if (!s.StartsWith("---\n", System.StringComparison.Ordinal))
        {
            // Without a leading "---" line the original text comes back untouched, carriage
            // returns included; only a parsed block yields a normalized body.
            return (Empty, text);
        }

        // Find the closing delimiter: a line that is exactly "---" or "...",
        // scanning lines after the opening fence.
        int closeStart = FindClosingDelimiter(s);
        // An opening fence with no closing line is not frontmatter, so the whole text stays as
        // body and nothing is dropped.
        if (closeStart < 0)
        {
            return (Empty, text);
        }

        // YAML content is everything between the fences.
        string yamlContent = s.Substring(4, closeStart - 4);

        // Body begins after the closing delimiter line and its trailing newline.
        int newlineAfterDelim = s.IndexOf('\n', closeStart);
        // A closing fence on the last line with no newline after it leaves an empty body.
        string body = newlineAfterDelim < 0 ? string.Empty : s.Substring(newlineAfterDelim + 1);

        Dictionary<string, object> front;
        // Any deserializer exception is swallowed, so a bad header never stops the note from
        // loading.
        try
        {
            object? raw = Yaml.Deserialize<object>(yamlContent);
            // A YAML scalar or list at the top (for example "--- hello ---") is not a mapping, so
            // the front falls back to empty rather than failing.
            front = Normalize(raw) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }
        catch
        {
            // Malformed YAML → empty front; the body still excludes the block.
            front = new Dictionary<string, object>();
        }

        return (front, body);
    }

    /// <summary>
    /// Whether the note already opens with a <c>--- … ---</c> frontmatter block.
    /// </summary>
    public static bool HasBlock(string text)
    {
        string s = text.Replace("\r\n", "\n").Replace("\r", "\n");
        if (!s.StartsWith("---\n", System.StringComparison.Ordinal))
        {
            return false;
        }

        return FindClosingDelimiter(s) >= 0;
    }

    /// <summary>
    /// Finds the index (into the normalized string) of the start of the closing
    /// delimiter line — a line that is exactly <c>---</c> or <c>...</c> — after
    /// the opening fence, or -1 if there is none.
    /// </summary>
    private static int FindClosingDelimiter(string normalized)
    {
        // Skip the opening "---\n" (4 chars).
        int lineStart = 4;
        // The scan starts after the opening fence, so the opening "---" can never match as its own
        // closing line.
        while (lineStart < normalized.Length)
        {
            int lineEnd = normalized.IndexOf('\n', lineStart);
            int end = lineEnd < 0 ? normalized.Length : lineEnd;
            // The match is exact, so "--- " with a trailing space or an indented "---" does not
            // close the block.
            string line = normalized[lineStart..end];
            if (line == "---" || line == "...")
            {
                // This returns the offset of the delimiter line itself; Parse uses it both as the
                // YAML end and as the start of the search for the body.
                return lineStart;
            }

            if (lineEnd < 0)
            {
                break;
            }

            lineStart = lineEnd + 1;
        }

        return -1;
    }

    /// <summary>
    /// Recursively converts a deserialized YAML node: mappings become dictionaries
    /// keyed by the text of their keys, sequences become lists, and any other value
    /// is returned unchanged.
    /// </summary>
    private static object? Normalize(object? value) => value switch
    {
        System.Collections.Generic.IDictionary<object, object> map => map.ToDictionary(
            kv => kv.Key?.ToString() ?? string.Empty,
            kv => Normalize(kv.Value)),
        System.Collections.Generic.IList<object> seq => seq.Select(Normalize).ToList(),
        _ => value,
    };

    /// <summary>
    /// Reads a frontmatter entry as text, or <c>null</c> when absent or null.
    /// </summary>
    public static string? GetString(this IReadOnlyDictionary<string, object> front, string key)
    {
        // A key present with a null YAML value reads the same as an absent key.
        if (!front.TryGetValue(key, out object? value) || value is null)
        {
            return null;
        }

        return value.ToString();
    }

    /// <summary>
    /// Reads a frontmatter entry as a list of text values; a scalar value
    /// becomes a one-element list, absent entries an empty list.
    /// </summary>
    public static IReadOnlyList<string> GetStringList(
        this IReadOnlyDictionary<string, object> front, string key)
    {
        if (!front.TryGetValue(key, out object? value) || value is null)
        {
            return Array.Empty<string>();
        }

        // Only the List<object> made by Normalize counts as a list; null items in it are dropped,
        // so "[a, ~, b]" yields two entries.
        if (value is List<object> list)
        {
            return list
                .Where(x => x is not null)
                .Select(x => x.ToString()!)
                .ToList();
        }
        return new[] { value.ToString()! };
    }
}
