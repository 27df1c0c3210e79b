/*
 * Round-trips one CachedDoc through EmbeddingsSidecar.Encode and TryRead, using a file named by
 * its key plus ".vec".
 */
using Zenrelix.Engine.Search;

namespace Zenrelix.Tests.Engine;

public class EmbeddingsSidecarTests
{
    [Fact]
    public void Encoded_sidecar_reads_back_only_for_its_model()
    {
        var dir = Directory.CreateTempSubdirectory("zx-vec").FullName;
        var doc = new CachedDoc("testo", new[] { new CachedChunk("Titolo", "corpo", 2, new[] { 0.5f, -1f }) });
        File.WriteAllBytes(Path.Combine(dir, "abc.vec"), EmbeddingsSidecar.Encode("m1", doc));

        var back = EmbeddingsSidecar.TryRead(dir, "abc", "m1");
        Assert.NotNull(back);
        Assert.Equal("testo", back.FtsText);
        var ch = Assert.Single(back.Chunks);
        Assert.Equal(("Titolo", "corpo", 2), (ch.Heading, ch.Text, ch.Page));
        Assert.Equal(new[] { 0.5f, -1f }, ch.Vector);
        // The model id is stored with the data, so asking for model m2 returns null rather than
        // vectors from m1. A missing key also returns null.
        Assert.Null(EmbeddingsSidecar.TryRead(dir, "abc", "m2"));
        Assert.Null(EmbeddingsSidecar.TryRead(dir, "missing", "m1"));
    }
}
