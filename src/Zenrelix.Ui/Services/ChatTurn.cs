using Zenrelix.Engine.Ai;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.AI;

namespace Zenrelix.Ui.Services;

/// <summary>
/// Immagine allegata a un prompt: contenuto in Base64 e tipo MIME.
/// </summary>
public sealed record ChatImage(string Base64, string MediaType);

/// <summary>Un turno visualizzato in chat.</summary>
public sealed class ChatTurn
{
    /// <summary>
    /// The role decides both how the turn is rendered and how it is sent to the model.
    /// </summary>
    public required ChatRole Role { get; init; }
    public string RawMarkdown { get; set; } = ""; // sorgente markdown (risposta AI)
    /// <summary>
    /// This must be kept in step with RawMarkdown and Citations. The [n] links in it use those
    /// numbers.
    /// </summary>
    public MarkupString Html { get; set; }        // markdown renderizzato + [n] cliccabili
    /// <summary>Le fonti di <b>questo</b> turno: i [n] di Html puntano a qui, non a
    /// un elenco condiviso dell'ultima risposta.</summary>
    public IReadOnlyList<Citation> Citations { get; set; } = Array.Empty<Citation>();
    /// <summary>
    /// True while tokens are still arriving.
    /// </summary>
    public bool Streaming { get; set; }
    /// <summary>
    /// Cleared when the first token arrives.
    /// </summary>
    public bool Thinking { get; set; }               // mostra "sto pensando…" finché arriva il 1° token

    /// <summary>
    /// Immagini allegate a questo messaggio.
    /// </summary>
    public IReadOnlyList<ChatImage> AttachedImages { get; set; } = Array.Empty<ChatImage>();
}
