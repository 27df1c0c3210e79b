using System.Text;
using Zenrelix.Packaging;

namespace Zenrelix.Engine.Search;

/// <summary>
/// Sidecar <c>index/&lt;sha&gt;.vec</c> di un file: il <see cref="CachedDoc"/> calcolato con un modello,
/// nominato dallo SHA-256 del file e installato in <c>.zenrelix-index</c>.
/// </summary>
public static class EmbeddingsSidecar
{
    private const string Magic = "ZVEC1";

    /// <summary>SHA-256 esadecimale minuscolo del file, come nel manifest del package.</summary>
    public static string FileSha256(string path) => KbPackage.Sha256(path);

    public static byte[] Encode(string modelRef, CachedDoc doc)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(Magic);
            w.Write(modelRef);
            w.Write(doc.FtsText);
            w.Write(doc.Chunks.Count);
            foreach (var ch in doc.Chunks)
            {
                w.Write(ch.Heading);
                w.Write(ch.Text);
                w.Write(ch.Page);
                w.Write(ch.Vector.Length);
                foreach (var f in ch.Vector) w.Write(f);
            }
        }
        return ms.ToArray();
    }

    /// <summary>Il sidecar di <paramref name="sha"/> in <paramref name="dir"/>, o null se manca, è illeggibile o è di un altro modello.</summary>
    public static CachedDoc? TryRead(string dir, string sha, string modelKey)
    {
        var path = Path.Combine(dir, sha + KbPackage.SidecarExt);
        if (!File.Exists(path)) return null;
        try
        {
            using var r = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
            if (r.ReadString() != Magic || r.ReadString() != modelKey) return null;
            var fts = r.ReadString();
            var chunks = new CachedChunk[r.ReadInt32()];
            for (int i = 0; i < chunks.Length; i++)
            {
                string heading = r.ReadString(), text = r.ReadString();
                int page = r.ReadInt32();
                var vector = new float[r.ReadInt32()];
                for (int j = 0; j < vector.Length; j++) vector[j] = r.ReadSingle();
                chunks[i] = new CachedChunk(heading, text, page, vector);
            }
            return new CachedDoc(fts, chunks);
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or ArgumentOutOfRangeException or OverflowException)
        {
            return null;
        }
    }
}
