using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Zenrelix.Companion.Api;

/// <summary>
/// HTTP source for the chat PDF export. Renders a conversation HTML with the SAME
/// <see cref="ChatExportHtml"/> builder the desktop uses into the offscreen WebView2, so a
/// phone/tablet gets a comparable file. Server-rendered.
/// </summary>
public static class ExportApi
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/export/chat-pdf", async (string conv, string title, IChatStore store, IChatPdfRenderer renderer, KbImageIndex images) =>
        {
            // An unknown or empty conversation yields no messages and answers 404 before any
            // rendering work starts.
            var msgs = store.LoadMessages(conv);
            if (msgs.Count == 0)
            {
                return Results.NotFound();
            }

            // A blank or whitespace title falls back to "Chat", which also names the downloaded
            // file.
            var heading = string.IsNullOrWhiteSpace(title) ? "Chat" : title;
            var turns = msgs.Select(m => new ExportTurn(m.Role == "user", m.Content, ChatMarkdown.ParseCitations(m.CitationsJson)));

            // Warm the image index once before the (synchronous) build call.
            await images.EnsureLoadedAsync();
            var html = ChatExportHtml.Build(heading, turns, ChatExportHtml.OffscreenMermaidSrc, images, ChatExportHtml.OffscreenFileUrl);
            byte[] pdf;
            try
            {
                // Any rendering failure becomes a bare 500, so no exception detail reaches the
                // client.
                pdf = await renderer.RenderAsync(html);
            }
            catch
            {
                return Results.StatusCode(StatusCodes.Status500InternalServerError);
            }
            // The heading is passed through SafeFileName before it is used as the download name.
            return Results.File(pdf, "application/pdf", ChatExportHtml.SafeFileName(heading) + ".pdf");
        });
    }
}
