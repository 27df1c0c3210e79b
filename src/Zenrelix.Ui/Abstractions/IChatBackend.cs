using Zenrelix.Engine.Ai;

namespace Zenrelix.Ui.Abstractions;

    /// <summary>
    /// Chat backend contract.
    /// Chat and authoring use the same agentic pipeline. The UI does
    /// not consume tokens directly: a backend wraps its concrete
    /// <see cref="ChatService"/>/<see cref="AuthoringService"/> (in Win,
    /// singletons with the same envelope as <c>WeaviateSearchBackend</c>) in an
    /// <c>IAuthoringSession</c>, which the page subscribes to.
    /// </summary>
    public interface IChatBackend
    {
        /// <summary>
        /// Chat and Authoring share one pipeline, so this flag gates both on the page.
        /// </summary>
        bool ChatAvailable { get; }
        /// <summary>
        /// Exposed as concrete services, which the backend wraps in an IAuthoringSession for the
        /// page.
        /// </summary>
        ChatService Chat { get; }
        AuthoringService Authoring { get; }
    }
