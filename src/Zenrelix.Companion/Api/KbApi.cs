/*
 * Exposes read-only GET routes under /api/kb that pass straight through to IKbBackend. Every route
 * except /info first asks ReadyAsync and answers 503 while the backend reports not ready, so each
 * data request makes two backend calls.
 */
using Zenrelix.Ui.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Zenrelix.Companion.Api;

/// <summary>Read-only KB endpoints backed by the SAME <see cref="IKbBackend"/> the desktop uses.</summary>
public static class KbApi
{
    public static void Map(WebApplication app)
    {
        var g = app.MapGroup("/api/kb");

        // Not gated on readiness, so a client can poll it to see when the other routes will stop
        // returning 503.
        g.MapGet("/info", async (IKbBackend b) => await b.GetInfoAsync());

        g.MapGet("/search", async (IKbBackend b, string q, string? mode, bool? manuals, int? limit) =>
        {
            if (!await ReadyAsync(b)) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            // The parse result is ignored: a missing or unrecognised mode leaves m at the enum's
            // zero value; matching is case-insensitive.
            Enum.TryParse<KbSearchMode>(mode, true, out var m);
            // Omitted manuals becomes false and omitted limit becomes 30.
            return Results.Ok(await b.SearchAsync(q ?? "", m, manuals ?? false, limit ?? 30));
        });

        g.MapGet("/doc", async (IKbBackend b, string slug) =>
        {
            if (!await ReadyAsync(b)) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            var doc = await b.GetDocumentAsync(slug);
            // An unknown slug yields null from the backend, mapped to 404.
            return doc is null ? Results.NotFound() : Results.Ok(doc);
        });

        g.MapGet("/docs", async (IKbBackend b) =>
        {
            if (!await ReadyAsync(b)) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            return Results.Ok(await b.GetDocumentsAsync());
        });

        g.MapGet("/nav", async (IKbBackend b) =>
        {
            if (!await ReadyAsync(b)) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            return Results.Ok(await b.GetNavAsync());
        });

        g.MapGet("/graph", async (IKbBackend b) =>
        {
            if (!await ReadyAsync(b)) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            return Results.Ok(await b.GetKnowledgeGraphAsync());
        });
    }

    /// <summary>
    /// Fetches the full info object just to read its Ready flag.
    /// </summary>
    private static async Task<bool> ReadyAsync(IKbBackend b) => (await b.GetInfoAsync()).Ready;
}
