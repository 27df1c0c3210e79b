using Zenrelix.Engine.Content;
using Zenrelix.Engine.Rendering;

namespace Zenrelix.Engine.Search;

/// <summary>
/// 文件 → 快取資料（FTS 純文字 + chunk embedding）的共用 pipeline。
/// 快取 key 含 <see cref="CacheModel"/>，換模型／換 chunker 會自動重 embed。
/// </summary>
public static class DocIndexer
{
    /// <summary>模型 identity 加上 chunker 版本——任一變更都讓快取失效、重新 embed。</summary>
    public static readonly string CacheModel = "multilingual-e5-small/fp32/v1/c2";

    /// <summary>
    /// 文件的 FTS 用純文字。PDF 走 <see cref="PdfText"/>（逐頁文字接起來；圖檔型回空字串自然退化為標題檢索）、
    /// 圖檔文件用 <c>RelativePath</c>、其他走 <see cref="MarkdownRenderer.ToPlainText"/>。
    /// </summary>
    public static string FtsText(KbDocument doc, MarkdownRenderer renderer) => doc.Kind switch
    {
        DocKind.Pdf => JoinPages(PdfText.ExtractPages(doc.AbsolutePath)),
        DocKind.Image => doc.RelativePath,
        _ => renderer.ToPlainText(doc.Body),
    };

    /// <summary>FTS 用——把多頁文字接成一個長字串。</summary>
    private static string JoinPages(IReadOnlyList<(int Page, string Text)> pages)
        => string.Join("\n\n", pages.Select(p => p.Text));

    /// <summary>
    /// 一份文件 → <see cref="CachedDoc"/>：Image 只回 FtsText、無 chunk；其他類型切 chunk 並逐 chunk 產 embedding。
    /// 不碰 DB——呼叫端拿到 CachedDoc 自己決定快取到哪。
    /// <para>PDF 走 <see cref="Chunker.SplitPdf"/> 路徑（page-aware、chunk 一律標 <c>IsManual:true</c>）、
    /// 其他 markdown 走 <see cref="Chunker.Split(string,string,string,bool)"/>。</para>
    /// </summary>
    public static CachedDoc Build(KbDocument doc, MarkdownRenderer renderer, EmbeddingModel embedding)
    {
        // Image documents have no text to embed, so they are never sent to the model.
        if (doc.Kind == DocKind.Image)
            return new CachedDoc(FtsText(doc, renderer), Array.Empty<CachedChunk>());

        string fts;
        IReadOnlyList<Chunk> pieces;
        if (doc.Kind == DocKind.Pdf)
        {
            // Pages are extracted once and feed both the FTS text and the chunks, so the two can't
            // disagree.
            var pages = PdfText.ExtractPages(doc.AbsolutePath);
            fts = JoinPages(pages);
            // SplitPdf marks every chunk IsManual regardless of doc.IsManual.
            pieces = Chunker.SplitPdf(doc.Slug, doc.Title, pages);
        }
        else
        {
            fts = FtsText(doc, renderer);
            pieces = Chunker.Split(doc.Slug, doc.Title, doc.Body, doc.IsManual);
        }

        // Each chunk costs one model run, so indexing time grows with chunk count.
        var chunks = new List<CachedChunk>(pieces.Count);
        foreach (var ch in pieces)
        {
            var vector = embedding.EmbedPassage(Chunker.ToEmbeddingText(ch));
            // The vector is computed from heading plus text, but heading and text are stored
            // separately for display and citation.
            chunks.Add(new CachedChunk(ch.Heading, ch.Text, ch.Page, vector));
        }
        return new CachedDoc(fts, chunks);
    }
}
