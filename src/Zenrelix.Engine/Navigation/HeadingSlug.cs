/*
 * Turns heading text into a lower-case slug: letters and digits are kept, a run of spaces, hyphens
 * and underscores becomes one hyphen, and other characters are dropped, so "A - B.c" gives "a-bc".
 */
using System.Text;

namespace Zenrelix.Engine.Navigation;

/// <summary>
/// Deterministic kebab-case slug built from heading or title text.
/// </summary>
public static class HeadingSlug
{
    public static string Make(string text)
    {
        var sb = new StringBuilder(text.Length);
        var lastWasDash = false;

        foreach (var ch in text.Trim())
        {
            var lower = char.ToLowerInvariant(ch);

            if (char.IsLetterOrDigit(lower))
            {
                sb.Append(lower);
                lastWasDash = false;
            }
            else if (ch is ' ' or '-' or '_' && !lastWasDash && sb.Length > 0)
            {
                sb.Append('-');
                lastWasDash = true;
            }
        }

        // Drops the hyphen that a trailing separator leaves, so "Intro -" gives "intro".
        while (sb.Length > 0 && sb[^1] == '-')
            sb.Length--;

        return sb.ToString();
    }
}
