using Zenrelix.Ui.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;

namespace Zenrelix.Companion.Api;

/// <summary>
/// Serves source-document bytes (PDFs and images) from the configured KB data dir.
/// Path traversal is refused server-side: the resolved absolute path must stay under DataDir and the
/// extension must be on an allowlist.
/// </summary>
public static class KbFilesEndpoint
{
    // Only these extensions are served; everything else is refused.
    private static readonly HashSet<string> Allowed = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".bmp",
    };

    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/kbfiles/{**path}", (string path, IKbDataLocation data) =>
        {
            var baseDir = Path.GetFullPath(data.DataDir);
            // Incoming forward slashes are turned into the platform separator, so "a/b.pdf"
            // becomes "a\b.pdf" on Windows.
            var rel = Uri.UnescapeDataString(path).Replace('/', Path.DirectorySeparatorChar);
            // GetFullPath collapses ".." segments, so the check below sees the real target.
            var full = Path.GetFullPath(Path.Combine(baseDir, rel));

            // Traversal guard: the resolved path must remain under DataDir.
            if (!full.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            // The extension is taken from the resolved path, so renaming a segment through ".."
            // cannot bypass the allowlist.
            if (!Allowed.Contains(Path.GetExtension(full)))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            if (!System.IO.File.Exists(full))
            {
                return Results.NotFound();
            }

            // Range processing lets clients fetch parts of large PDFs, and unknown content types
            // fall back to octet-stream.
            return Results.File(System.IO.File.OpenRead(full),
                ContentTypes.TryGetContentType(full, out var ct) ? ct : "application/octet-stream",
                enableRangeProcessing: true);
        });
    }
}
