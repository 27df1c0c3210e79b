using Zenrelix.Engine.Content;
using Zenrelix.Engine.Rendering;

namespace Zenrelix.Engine.Navigation;

/// <summary>Resolves wiki-link and embed targets over the whole document set.</summary>
public sealed class NoteResolver : IWikilinkResolver, IEmbedResolver
{
    /// <summary>
    /// Keyed case-insensitively, so a second document whose slug differs only in case is kept only
    /// when it is a Markdown note replacing an attachment.
    /// </summary>
    private readonly Dictionary<string, KbDocument> _bySlug;                // full slug → document
    private readonly Dictionary<string, List<KbDocument>> _byName;       // last segment → documents
    private readonly ImageEmbedIndex _images;
    private readonly Dictionary<string, KbDocument> _attachmentByStem;  // stem → sole attachment, if it has no own doc

    public NoteResolver(IEnumerable<KbDocument> documents)
    {
        _bySlug = new(StringComparer.OrdinalIgnoreCase);
        _byName = new(StringComparer.OrdinalIgnoreCase);
        var imagePaths = new List<string>();
        _attachmentByStem = new(StringComparer.OrdinalIgnoreCase);
        var attachmentsByStem = new Dictionary<string, List<KbDocument>>(StringComparer.OrdinalIgnoreCase);

        foreach (var d in documents)
        {
            // The first document seen for a slug stays unless a later one prevails, so the outcome
            // for two same-kind documents follows enumeration order.
            if (!_bySlug.TryGetValue(d.Slug, out var incumbent) || Prevails(d, incumbent))
                _bySlug[d.Slug] = d;   // a Markdown note supersedes a same-slug attachment
            var name = LastSegment(d.Slug);
            if (!_byName.TryGetValue(name, out var bucket)) _byName[name] = bucket = new();
            bucket.Add(d);

            if (d.Kind == DocKind.Image) imagePaths.Add(d.RelativePath);

            if (d.Kind != DocKind.Markdown)
            {
                var stem = StemOf(d.Slug);   // the stem, so [[Report]] reaches Report.pdf
                // A slug without an extension yields itself as stem and is not indexed twice.
                if (stem != d.Slug)
                {
                    attachmentsByStem.TryAdd(stem, new());
                    attachmentsByStem[stem].Add(d);
                    var leaf = LastSegment(stem);
                    if (!_byName.TryGetValue(leaf, out var leafBucket)) _byName[leaf] = leafBucket = new();
                    leafBucket.Add(d);   // a bare/final [[Report]] reaches Folder/Report.pdf too
                }
            }
        }
        // Two attachments sharing a stem, or a stem already taken by a real slug, give no stem
        // entry, so TryGet never picks one at random.
        foreach (var (stem, atts) in attachmentsByStem)   // record only the unambiguous one-of-a-kind case
            if (atts.Count == 1 && !_bySlug.ContainsKey(stem)) _attachmentByStem[stem] = atts[0];
        _images = new ImageEmbedIndex(imagePaths);
    }

    public IReadOnlyCollection<KbDocument> Documents => _bySlug.Values;

    public string? Resolve(string target)
    {
        var lookup = Normalize(target);
        if (lookup.Length == 0) return null;

        if (lookup.Contains('/'))
        {
            if (_bySlug.TryGetValue(lookup, out var exact)) return exact.Slug;
            // A linear scan over every document on each path-style lookup; "b/c" matches "a/b/c"
            // but not "ab/c", because the suffix must start at a segment boundary.
            var suffix = _bySlug.Values.Where(d => SlugEndsWith(d.Slug, lookup)).ToList();
            if (suffix.Count == 1) return suffix[0].Slug;
            // When no slug matches the path, lookup falls through to the last segment alone.
            if (suffix.Count > 1) return null;            // ambiguous
        }

        // The bucket can hold both "Report.pdf" under its full name and under its stem "Report",
        // so a bare name may count one attachment beside a note.
        if (!_byName.TryGetValue(LastSegment(lookup), out var bucket) || bucket.Count == 0) return null;
        if (bucket.Count == 1) return bucket[0].Slug;

        var notes = bucket.Where(d => d.Kind == DocKind.Markdown).ToList();
        return notes.Count == 1 ? notes[0].Slug : null;   // a lone .md wins a tie; more than one is ambiguous
    }

    public string? ResolveImage(string target) => _images.ResolveImage(target);

    public bool TryGet(string slug, out KbDocument document)
        => _bySlug.TryGetValue(slug, out document!) || _attachmentByStem.TryGetValue(slug, out document!);

    /// <summary>A Markdown note supersedes a same-slug attachment.</summary>
    private static bool Prevails(KbDocument candidate, KbDocument incumbent)
        => candidate.Kind == DocKind.Markdown && incumbent.Kind != DocKind.Markdown;

    private static string Normalize(string s)
    {
        // "Folder\Note.md/" becomes "Folder/Note"; a target of only slashes or spaces normalizes
        // to empty and resolves to null.
        s = s.Trim().Replace('\\', '/').Trim('/');
        if (s.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) s = s[..^3];
        return s;
    }

    private static string StemOf(string slug)   // drop a trailing file extension from the last segment
    {
        var dot = slug.LastIndexOf('.');
        var slash = slug.LastIndexOf('/');
        // Also covers a leading dot such as ".hidden", where the dot sits right after the slash,
        // so the name is not treated as an empty stem.
        if (dot <= slash + 1) return slug;          // no file extension in the last segment
        return slug[..dot];
    }

    private static string LastSegment(string slug)
    {
        var i = slug.LastIndexOf('/');
        return i < 0 ? slug : slug[(i + 1)..];
    }

    private static bool SlugEndsWith(string slug, string suffix)
        => slug.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
           slug.EndsWith("/" + suffix, StringComparison.OrdinalIgnoreCase);
}
