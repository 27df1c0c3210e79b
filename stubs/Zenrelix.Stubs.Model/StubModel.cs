// Stand-in for the multilingual-e5-small embedding model (model.onnx + sentencepiece.bpe.model) that the app
// downloads from its model feed. It writes the same two files, small and generated: a SentencePiece BPE
// tokenizer over letters and letter pairs, and an ONNX graph with the same inputs (input_ids, attention_mask:
// int64 [1, n]) and output (float [1, n, 384]). Each token id becomes sin(id * f_d) over 384 fixed frequencies,
// masked by attention_mask: tokens are near-orthogonal vectors, so after mean pooling texts that share words
// come out closer than unrelated ones.
using System.Text;

namespace Zenrelix.Stubs.Model;

public static class StubModel
{
    public const string OnnxFileName = "model.onnx";
    public const string TokenizerFileName = "sentencepiece.bpe.model";
    public const int Dimension = 384;

    private const string Letters = "abcdefghijklmnopqrstuvwxyzàèéìíòóùú";
    private const string Others = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.,;:!?'\"()-/";
    private const string Space = "\u2581";   // SentencePiece's escaped whitespace

    /// <summary>Writes model.onnx and sentencepiece.bpe.model into <paramref name="dir"/>; returns their paths.</summary>
    public static string[] Write(string dir)
    {
        Directory.CreateDirectory(dir);
        string onnx = Path.Combine(dir, OnnxFileName), tok = Path.Combine(dir, TokenizerFileName);
        File.WriteAllBytes(tok, Tokenizer());
        File.WriteAllBytes(onnx, Onnx());
        return [onnx, tok];
    }

    // sentencepiece_model.proto: ModelProto { pieces = 1; trainer_spec = 2; normalizer_spec = 3 }
    private static byte[] Tokenizer()
    {
        var model = new Pb();
        void Piece(string s, float score, int type) => model.Msg(1, new Pb().Str(1, s).F32(2, score).Int(3, type));
        Piece("<unk>", 0, 2); Piece("<s>", 0, 3); Piece("</s>", 0, 3);           // UNKNOWN, CONTROL
        foreach (var c in Space + Letters + Others) Piece(c.ToString(), 0, 1);   // NORMAL
        int rank = 0;
        foreach (var a in Space + Letters)
            foreach (var b in Letters) Piece($"{a}{b}", -++rank, 1);             // merged by score, best first
        model.Msg(2, new Pb().Int(3, 2).Int(40, 0).Int(41, 1).Int(42, 2).Int(43, -1));  // BPE; unk, bos, eos, pad ids
        model.Msg(3, new Pb().Str(1, "identity").Int(3, 1).Int(4, 1).Int(5, 1));         // dummy prefix, trim, escape
        return model.ToArray();
    }

    // onnx.proto: ModelProto { ir_version = 1; opset_import = 8; graph = 7 }
    private static byte[] Onnx()
    {
        var rnd = new Random(384);
        var freqs = new Pb().Str(8, "freqs").Int(2, 1).Int(1, Dimension);          // FLOAT [384]
        var data = new Pb();
        for (int d = 0; d < Dimension; d++) data.Raw(BitConverter.GetBytes(1f + 49f * (float)rnd.NextDouble()));
        freqs.Bytes(9, data.ToArray());
        var axes = new Pb().Str(8, "axes").Int(2, 7).Int(1, 1).Bytes(9, BitConverter.GetBytes(2L));  // INT64 [1] = {2}

        var graph = new Pb().Str(2, "stub-e5");
        Node(graph, "Cast", ["input_ids"], "ids", to: 1);
        Node(graph, "Unsqueeze", ["ids", "axes"], "ids3");
        Node(graph, "Mul", ["ids3", "freqs"], "phase");
        Node(graph, "Sin", ["phase"], "emb");
        Node(graph, "Cast", ["attention_mask"], "mask", to: 1);
        Node(graph, "Unsqueeze", ["mask", "axes"], "mask3");
        Node(graph, "Mul", ["emb", "mask3"], "last_hidden_state");
        graph.Msg(5, freqs).Msg(5, axes);
        graph.Msg(11, Value("input_ids", 7, 1, "n")).Msg(11, Value("attention_mask", 7, 1, "n"));
        graph.Msg(12, Value("last_hidden_state", 1, 1, "n", Dimension));

        return new Pb().Int(1, 8).Str(2, "zenrelix-stub").Msg(7, graph).Msg(8, new Pb().Str(1, "").Int(2, 13)).ToArray();
    }

    private static void Node(Pb graph, string op, string[] inputs, string output, int? to = null)
    {
        var node = new Pb();
        foreach (var i in inputs) node.Str(1, i);
        node.Str(2, output).Str(3, output).Str(4, op);
        if (to is int t) node.Msg(5, new Pb().Str(1, "to").Int(3, t).Int(20, 2));   // INT attribute
        graph.Msg(1, node);
    }

    // ValueInfoProto { name = 1; type = 2 { tensor_type = 1 { elem_type = 1; shape = 2 { dim = 1 } } } }
    private static Pb Value(string name, int elemType, params object[] dims)
    {
        var shape = new Pb();
        foreach (var d in dims) shape.Msg(1, d is string p ? new Pb().Str(2, p) : new Pb().Int(1, (int)d));
        return new Pb().Str(1, name).Msg(2, new Pb().Msg(1, new Pb().Int(1, elemType).Msg(2, shape)));
    }

    /// <summary>Minimal protobuf writer: varint, fixed32 and length-delimited fields.</summary>
    private sealed class Pb
    {
        private readonly MemoryStream _s = new();

        public Pb Int(int field, long v) { Tag(field, 0); Varint((ulong)v); return this; }
        public Pb F32(int field, float v) { Tag(field, 5); return Raw(BitConverter.GetBytes(v)); }
        public Pb Str(int field, string v) => Bytes(field, Encoding.UTF8.GetBytes(v));
        public Pb Msg(int field, Pb m) => Bytes(field, m.ToArray());
        public Pb Bytes(int field, byte[] v) { Tag(field, 2); Varint((ulong)v.Length); return Raw(v); }
        public Pb Raw(byte[] v) { _s.Write(v); return this; }
        public byte[] ToArray() => _s.ToArray();

        private void Tag(int field, int wire) => Varint((ulong)(field << 3 | wire));
        private void Varint(ulong v)
        {
            for (; v >= 0x80; v >>= 7) _s.WriteByte((byte)(v | 0x80));
            _s.WriteByte((byte)v);
        }
    }
}
