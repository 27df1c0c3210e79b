using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Zenrelix.Engine.Ai;

/// <summary>
/// Helps users author new notes. It owns two jobs:
///
/// 1. Live co-authoring: a conversation where the model calls
///    <c>write_document</c> to replace the whole live draft with its current
///    version, delivered through a callback.
///
/// 2. Conversation -> note proposal: convert the visible chat transcript into
///    messages that ask the model for a fenced-Markdown note proposal.
/// </summary>
public sealed class AuthoringService
{
    /// <summary>
    /// Search and manual tools come from here, so authoring searches the same knowledge base as the
    /// main chat.
    /// </summary>
    private readonly ChatService _chat;

    /// <summary>
    /// System prompt for live co-authoring. It explains the role, instructs the
    /// agent to mutate the draft only through <c>write_document</c>, and is where
    /// Markdown and the HTML/SVG diagram convention live.
    /// </summary>
    public const string SystemPrompt =
        "Sei un redattore tecnico esperto della Sala del Regno: impianti audio-video, "
        + "antintrusione, videosorveglianza, climatizzazione, rete e relativi manuali. "
        + "Stai redigendo INSIEME all'utente UNA SOLA nota della knowledge base, che evolve "
        + "a ogni messaggio. Rispondi in italiano.\n"
        + "STRUMENTO PRINCIPALE: hai `write_document(title, area, tipo, body)`. OGNI VOLTA "
        + "che crei o modifichi la nota DEVI chiamare `write_document` passando il documento "
        + "COMPLETO e aggiornato (mai un frammento o un diff: sempre l'intero testo). In chat "
        + "NON incollare il documento: scrivi solo UNA frase breve su cosa hai cambiato (es. "
        + "«Ho aggiunto la sezione sulla manutenzione e corretto i passi 2-3»).\n"
        + "RICERCA: hai `search_kb` per cercare CONTENUTI nella knowledge base e `list_manuals` "
        + "per i manuali. Usa `search_kb` per ancorare i contenuti a ciò che esiste già ed "
        + "EVITARE DUPLICATI: se trovi una nota molto simile a quella richiesta, segnalalo in "
        + "chat (con il titolo della nota esistente) prima di procedere.\n"
        + "METADATI: scegli `area` e `tipo` coerenti con quelli già presenti nella KB; `title` "
        + "chiaro e specifico.\n"
        + "CORPO: Markdown ben strutturato (titoli, elenchi, **grassetto**, tabelle). NON "
        + "inserire un frontmatter YAML dentro `body`: title/area/tipo viaggiano come argomenti "
        + "del tool.\n"
        + "DIAGRAMMI: NON usare MAI arte ASCII. Per schemi/flussi/topologie disegna in HTML "
        + "inline dentro un blocco ```html (preferito) oppure ```svg a TRE backtick, con soli "
        + "stili inline (niente <script>, niente classi CSS esterne).\n"
        + "FALLBACK: se proprio non puoi chiamare `write_document`, allora — e solo allora — "
        + "emetti la nota completa in un unico blocco esterno a QUATTRO backtick "
        + "````markdown (che RACCHIUDE gli eventuali diagrammi ```html/```svg a tre backtick) "
        + "con in testa un frontmatter YAML tra --- con i campi title, area e tipo.";

    /// <summary>
    /// System prompt for turning a conversation into a note proposal.
    /// </summary>
    private const string ProposalSystemPrompt =
        "Sei un redattore tecnico della Sala del Regno. Hai `search_kb` per cercare nella "
        + "knowledge base. Trasformi una conversazione in una nota di documentazione ben "
        + "strutturata, in italiano, evitando duplicati rispetto a ciò che esiste già nella KB.";

    /// <summary>
    /// The instruction appended to the transcript turn. Keeping it separate from
    /// <see cref="BuildProposalMessages"/> keeps the prompt reviewable in one place.
    /// </summary>
    public const string ProposalInstruction =
        "Analizza la conversazione qui sopra e proponi UNA nota di knowledge base che ne "
        + "sintetizzi i contenuti utili. Prima usa `search_kb` per verificare se esiste già "
        + "una nota simile (se sì, segnalala nel corpo). Poi produci una PRIMA bozza COMPLETA "
        + "della nota in un unico blocco esterno a QUATTRO backtick ````markdown con, in "
        + "testa, un frontmatter YAML tra --- con i campi title, area e tipo (coerenti con la "
        + "KB); eventuali diagrammi vanno in blocchi ```html/```svg a tre backtick DENTRO la "
        + "fence esterna. Restituisci SOLO il blocco ````markdown, senza altro testo prima o dopo.";

    /// <summary>Creates the authoring service around an existing chat service.</summary>
    /// <param name="chat">
    /// The chat service that provides the shared search and manuals tools.
    /// </param>
    public AuthoringService(ChatService chat)
    {
        _chat = chat;
    }

    /// <summary>
    /// Creates the <c>write_document(title, area, tipo, body)</c> tool for live
    /// co-authoring. Every invocation delivers a complete draft through
    /// <paramref name="onWrite"/> (normalized so callers never receive null title,
    /// area, tipo, or body), then returns a short tool result the model can
    /// acknowledge in its typed reply.
    /// </summary>
    /// <param name="onWrite">
    /// Invoked synchronously with the agent's complete draft each time
    /// <c>write_document</c> is called.
    /// </param>
    public AITool CreateWriteDocumentTool(Action<AuthoredDraft> onWrite)
    {
        return AIFunctionFactory.Create(
            ([System.ComponentModel.Description("Titolo chiaro e specifico della nota.")] string? title,
             [System.ComponentModel.Description("Categoria della nota, coerente con quelle già presenti nella KB.")] string? area,
             [System.ComponentModel.Description("Tipo di documento (es. manuale, procedura, nota).")] string? tipo,
             [System.ComponentModel.Description("Corpo COMPLETO in Markdown, SENZA frontmatter.")] string? body) =>
            {
                // Each call replaces the whole draft. Missing arguments become empty strings so
                // the callback never sees null. The callback runs on the tool-invocation path, so
                // a slow or failing handler holds up the model's turn.
                onWrite(new AuthoredDraft(title ?? "", area ?? "", tipo ?? "", body ?? ""));
                // This short Italian text is the tool result the model reads back. It carries no
                // draft content, so the model is not encouraged to repeat the document in chat.
                return "Bozza aggiornata nel pannello.";
            },
            "write_document",
            "Crea o aggiorna la nota in redazione mostrata nel pannello a fianco. "
            + "Passa SEMPRE il documento COMPLETO: title (titolo), area (categoria), "
            + "tipo (tipo di documento), body (corpo in Markdown, SENZA frontmatter).");
    }

    /// <summary>
    /// Creates the shared <c>search_kb</c> tool for an authoring turn, wired to the
    /// same knowledge base as the main chat. Pair it with
    /// <see cref="CreateManualsTool"/> so the agent can browse the manual catalogue.
    /// </summary>
    /// <param name="includeManuals">
    /// When true, search hits may come from indexed manuals as well as ordinary
    /// knowledge-base documents.
    /// </param>
    /// <param name="collector">
    /// The citation collector for the search results.
    /// </param>
    public AITool CreateSearchTool(bool includeManuals, CitationCollector collector)
        => _chat.CreateSearchTool(includeManuals, collector);

    /// <summary>
    /// This is the manual-listing tool, passed straight through from the chat service without
    /// changes.
    /// </summary>
    public AITool CreateManualsTool() => _chat.CreateManualsTool();

    /// <summary>
    /// Builds a single-turn completion from the visible conversation transcript,
    /// terminated by a user turn that asks for a note proposal in fenced-Markdown
    /// form. Blank messages are skipped defensively so the transcript can be fed
    /// straight from the UI state.
    /// </summary>
    /// <param name="transcript">
    /// Each element pairs <c>IsUser</c> (true for user messages, false for assistant
    /// replies) with the message text. Messages are sent in order.
    /// </param>
    public IReadOnlyList<ChatMessage> BuildProposalMessages(
        IEnumerable<(bool IsUser, string Text)> transcript)
    {
        // The proposal prompt is always the first message, separate from the live co-authoring
        // SystemPrompt.
        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, ProposalSystemPrompt),
        };

        foreach ((bool isUser, string text) in transcript)
        {
            // Blank or whitespace UI messages are dropped here. The rest keep their order and
            // role, so the model sees the conversation as it happened.
            if (string.IsNullOrWhiteSpace(text))
                continue;

            // Any message not flagged as user goes in as an assistant turn, including system or
            // status lines the UI may show.
            ChatRole role = isUser ? ChatRole.User : ChatRole.Assistant;
            messages.Add(new ChatMessage(role, text));
        }

        // The closing user turn is what converts a conversation into a proposal.
        messages.Add(new ChatMessage(ChatRole.User, ProposalInstruction));
        // The list is never just the system prompt, because the instruction turn is always
        // appended, even for an empty transcript.
        return messages;
    }
}
