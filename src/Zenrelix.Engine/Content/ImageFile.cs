using System;
using System.Collections.Generic;
using System.IO;

namespace Zenrelix.Engine.Content;

/// <summary>
/// Classifies whether a KB file is an image, by its extension.
/// </summary>
public static class ImageFile
{
    /// <summary>The image extensions the software recognizes (lower-case, with the dot).</summary>
    public static readonly IReadOnlySet<string> Extensions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".svg",
        };

    /// <summary>Whether the path/name has a recognized image extension (case-insensitive).</summary>
    public static bool IsImage(string pathOrName) =>
        !string.IsNullOrWhiteSpace(pathOrName)
        && Extensions.Contains(Path.GetExtension(pathOrName));
}
