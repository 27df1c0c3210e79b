/*
 * Declares persistent chat storage, implemented per platform: conversations are listed and created
 * by device id, messages are loaded and appended by conversation id, and old conversations are
 * purged before a UTC cutoff.
 */
namespace Zenrelix.Ui.Abstractions;

/// <summary>
/// Storage persistente conversazioni chat. Implementazione
/// platform-specific.
/// </summary>
public interface IChatStore
{
    // ── Conversations ──
    IReadOnlyList<ChatConversation> List(string deviceId);
    ChatConversation Create(string deviceId, string title);
    void Delete(string id);

    // ── Messages ──
    IReadOnlyList<ChatStoredMessage> LoadMessages(string convId);
    void AppendMessage(string convId, string role, string content,
        string? citationsJson = null);

    // ── Retention ──
    void PurgeDeviceConversationsOlderThan(DateTime cutoffUtc);
}
