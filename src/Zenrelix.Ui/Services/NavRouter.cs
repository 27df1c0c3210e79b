using Microsoft.JSInterop;
using Zenrelix.Ui.Abstractions;
using Zenrelix.Ui.Services;

namespace Zenrelix.Ui.Services
{
    /// <summary>Richiamato da JS: i click nel body rientrano qui invece di un reload pagina.</summary>
    public sealed class NavRouter
    {
        private readonly ReaderState _reader;
        private readonly ILauncher _launcher;

        public NavRouter(ReaderState reader, ILauncher launcher)
        {
            _reader = reader;
            _launcher = launcher;
        }

        [JSInvokable]
        public async Task OpenNote(string slug, string anchor)
        {
            // An empty slug from JS is ignored.
            if (string.IsNullOrEmpty(slug)) return;
            // An empty anchor becomes null.
            await _reader.OpenNoteAsync(slug, string.IsNullOrEmpty(anchor) ? null : anchor, null, null);
        }

        /// <summary>Apre una nota portando con sé percorso ed etichetta di provenienza.</summary>
        [JSInvokable]
        public async Task OpenNoteFrom(string slug, string? route, string? label)
        {
            // An empty slug is ignored. Empty route and label are passed as null, and no anchor is
            // passed.
            if (string.IsNullOrEmpty(slug)) return;
            await _reader.OpenNoteAsync(slug, null,
                string.IsNullOrEmpty(route) ? null : route,
                string.IsNullOrEmpty(label) ? null : label);
        }

        /// <summary>
        /// The URL goes to the launcher unchanged.
        /// </summary>
        [JSInvokable]
        public Task OpenExternal(string url) => _launcher.OpenExternalAsync(url);
    }
}
