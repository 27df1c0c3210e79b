using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Tokenizers;

namespace Zenrelix.Engine.Search;

/// <summary>
/// multilingual-e5-small dense embedding.
///
/// E5 is asymmetric: queries get a "query: " prefix and passages a "passage: " prefix
/// (<see cref="EmbedQuery"/> / <see cref="EmbedPassage"/>).
/// </summary>
public sealed class EmbeddingModel : IDisposable
{
    public const int Dimension = 384;
    public const string Id = "multilingual-e5-small/fp32/v1";

    // XLM-RoBERTa-based, context 512 tokens including BOS/EOS.
    public const int MaxTokens = 512;

    private const int Bos = 0;
    private const int Eos = 2;
    private const int Unk = 3;
    /// <summary>
    /// Example: SentencePiece id 5 becomes HF id 6; id 0 (&lt;unk&gt;) maps to 3 instead.
    /// </summary>
    private const int FairseqOffset = 1; // fairseq counts <s><pad></s><unk> first

    public const string OnnxFileName = "model.onnx";
    public const string TokenizerFileName = "sentencepiece.bpe.model";

    private readonly SentencePieceTokenizer _tokenizer;
    private readonly InferenceSession _session;
    private readonly bool _wantsTokenType;

    private EmbeddingModel(SentencePieceTokenizer tokenizer, InferenceSession session)
    {
        _tokenizer = tokenizer;
        _session = session;
        // Decided once at load, so each call passes exactly the inputs this export declares.
        _wantsTokenType = session.InputMetadata.ContainsKey("token_type_ids");
    }

    /// <summary>
    /// Null when the model files aren't there.
    /// Search must work without it.
    /// </summary>
    public static EmbeddingModel? TryLoad(string modelDir)
    {
        var model = Path.Combine(modelDir, OnnxFileName);
        var tok = Path.Combine(modelDir, TokenizerFileName);
        // Both files must exist; a missing one returns null instead of throwing.
        if (!File.Exists(model) || !File.Exists(tok)) return null;

        using var stream = File.OpenRead(tok);
        // BOS/EOS are not added by the tokenizer because ToHfIds inserts the HF-layout ones
        // itself.
        var tokenizer = SentencePieceTokenizer.Create(stream, false, false);
        var session = new InferenceSession(model);
        return new EmbeddingModel(tokenizer, session);
    }

    public float[] EmbedQuery(string text) => Embed("query: " + text);
    public float[] EmbedPassage(string text) => Embed("passage: " + text);

    private float[] Embed(string text)
    {
        // The prefix is part of the text, so it counts toward the 510-token budget.
        var ids = ToHfIds(text);
        int n = ids.Length;
        var dims = new[] { 1, n };

        var inputs = new List<NamedOnnxValue> {
            NamedOnnxValue.CreateFromTensor("input_ids", new DenseTensor<long>(ids, dims)),
            NamedOnnxValue.CreateFromTensor("attention_mask", new DenseTensor<long>(Ones(n), dims)),
        };
        // XLM-R ignores token_type_ids, but not every ONNX export declares it.
        if (_wantsTokenType) inputs.Add(NamedOnnxValue.CreateFromTensor("token_type_ids", new DenseTensor<long>(new long[n], dims)));

        using var outputs = _session.Run(inputs);
        // Only the first output is used, and it must be the last hidden state shaped [1, n, dim].
        var hidden = outputs.First().AsTensor<float>();   // [1, n, 384]

        // Mean pooling + L2 normalize (E5's recipe), so cosine == dot.
        var dim = hidden.Dimensions[2];
        var flat = hidden.ToArray();
        var sum = new double[dim];
        for (int t = 0; t < n; t++)
            for (int d = 0; d < dim; d++) sum[d] += flat[t * dim + d];
        // The mask is all ones, so the mean runs over every token including BOS and EOS; n is
        // always at least 2.
        for (int d = 0; d < dim; d++) sum[d] /= n;

        double norm = 0;
        foreach (var v in sum) norm += v * v;
        norm = Math.Sqrt(norm);
        // A zero norm would give NaN on division; dividing by 1 leaves a zero vector instead.
        if (norm == 0) norm = 1;                 // degenerate empty input, avoid NaN

        var output = new float[dim];
        for (int d = 0; d < dim; d++) output[d] = (float)(sum[d] / norm);
        return output;
    }

    /// <summary>SentencePiece ids mapped to the HF layout <c>&lt;s&gt; ids &lt;/s&gt;</c>.</summary>
    private long[] ToHfIds(string text)
    {
        // Raw SentencePiece ids without BOS/EOS; those are added below.
        var raw = _tokenizer.EncodeToIds(text);
        // Text past 510 ids is cut off, so 512 including BOS and EOS is never exceeded.
        var n = Math.Min(raw.Count, MaxTokens - 2);   // reserve room for BOS/EOS
        var ids = new long[n + 2];

        // SentencePiece puts <unk> at 0; every other id shifts by the fairseq offset.
        static long ToHf(int id)
            => id == 0 ? Unk : id + FairseqOffset;

        ids[0] = Bos;
        for (int i = 0; i < n; i++) ids[i + 1] = ToHf(raw[i]);
        ids[^1] = Eos;
        return ids;
    }

    private static long[] Ones(int n)
    {
        var a = new long[n];
        Array.Fill(a, 1L);
        return a;
    }

    /// <summary>Unit vectors, so cosine == dot.</summary>
    public static double Cosine(float[] a, float[] b)
    {
        double dot = 0;
        // This is a plain dot product and equals cosine only for unit vectors as Embed returns; b
        // must be at least as long as a.
        for (int i = 0; i < a.Length; i++) dot += (double)a[i] * b[i];
        return dot;
    }

    public void Dispose() => _session.Dispose();
}
