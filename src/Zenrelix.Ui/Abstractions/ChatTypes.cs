namespace Zenrelix.Ui.Abstractions;

/// <summary>Conversazione persistita: metadati di lista (mai il contenuto).</summary>
public sealed record ChatConversation(string Id, string Title, DateTime UpdatedUtc);

/// <summary>Riga persistita di una conversazione; CitationsJson null per i messaggi utente.</summary>
public sealed record ChatStoredMessage(string Role, string Content, string? CitationsJson);
