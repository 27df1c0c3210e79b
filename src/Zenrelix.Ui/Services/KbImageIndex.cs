using Markdig;
using Zenrelix.Engine.Rendering;
using Zenrelix.Ui.Abstractions;

namespace Zenrelix.Ui.Services
{
    /// <summary>Indice embed per il render: immagini e associazioni nota↔immagine
    /// caricate dal backend.
    /// Aggiornato al Changed del backend; il render resta sincrono.</summary>
    public sealed class KbImageIndex : IEmbedResolver, IDisposable
    {
        private readonly IKbBackend _backend;
        private readonly Action _onChanged;
        private Task? _loading;
        private ImageEmbedIndex _images = new(Array.Empty<string>());
        private Dictionary<string, string> _imageForNote =
            new(StringComparer.OrdinalIgnoreCase);

        public KbImageIndex(IKbBackend backend)
        {
            _backend = backend;
            // Kept in a field so Dispose removes this same delegate. Each Changed starts a fresh
            // load that replaces _loading.
            _onChanged = () => _loading = LoadAsync();
            _backend.Changed += _onChanged;
            // Built once with this instance as the embed resolver, so every render reads whichever
            // index is current.
            Pipeline = new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .Use(new ImageEmbedExtension(this))
                .Build();
        }

        public MarkdownPipeline Pipeline { get; }
        public IEmbedResolver Embeds => this;

        /// <summary>Va chiamata prima di un render se l'indice potrebbe servire:
        /// fa il fetch una volta sola e poi il Changed lo mantiene.</summary>
        public Task EnsureLoadedAsync() => _loading ??= LoadAsync();

        /// <summary>
        /// Failures are swallowed, so _loading completes normally and EnsureLoadedAsync does not
        /// retry until the next Changed.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                // The new collections are filled locally and swapped in only at the end, so a
                // failed fetch keeps the previous index.
                var cards = await _backend.GetDocumentsAsync();
                var imgs = new List<string>();
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in cards)
                {
                    if (!c.IsImage) continue;
                    imgs.Add(c.Slug);
                    // TryAdd keeps the first image for a note slug and ignores later ones. Lookups
                    // ignore case.
                    if (!string.IsNullOrEmpty(c.ProxySlug)) map.TryAdd(c.ProxySlug, c.Slug);
                }
                _images = new ImageEmbedIndex(imgs);
                _imageForNote = map;
            }
            catch
            {   // best-effort: senza indice l'embed resta l'etichetta di fallback
            }
        }

        public string? ResolveImage(string target) => _images.ResolveImage(target);

        public string? ImageForNote(string noteSlug) =>
            string.IsNullOrEmpty(noteSlug) ? null
            : _imageForNote.GetValueOrDefault(noteSlug);

        public void Dispose() => _backend.Changed -= _onChanged;
    }
}
