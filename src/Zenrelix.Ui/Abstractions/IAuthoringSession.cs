using Zenrelix.Engine.Ai;

namespace Zenrelix.Ui.Abstractions;

    /// <summary>
    /// Authoring session contract: the Chat page (transcript-based
    /// <see cref="StartFromChatAsync"/>) and Doc (by summary,
    /// <see cref="StartFromExistingAsync"/>) call it.
    /// The <c>Apply</c>/<c>Revert</c>, used in archive mode through
    /// <c>Zenrelix.Win.Services.AuthoringSession</c>, are
    /// not part of the UI contract: the Blazor page does not consume them.
    /// </summary>
    public interface IAuthoringSession
    {
        /// <summary>
        /// False means the session cannot author, so callers check it before starting a session.
        /// </summary>
        bool Available { get; }
        bool IsBusy { get; }

        /// <summary>
        /// Each transcript entry pairs a flag that is true for user turns with that turn's text.
        /// </summary>
        Task StartFromChatAsync(IEnumerable<(bool User, string Text)> transcript);
        Task StartFromExistingAsync(NoteSource src);
    }
