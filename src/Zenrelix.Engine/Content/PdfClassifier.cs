using System;
using System.IO;

namespace Zenrelix.Engine.Content;

/// <summary>Classification of one PDF.</summary>
public enum PdfClass
{
    /// <summary>A normal document — it ends up searchable.</summary>
    Ok,

    /// <summary>A PDF without extractable text — it can be opened, but it's invisible to search.</summary>
    ImmagineNonCercabile,

    /// <summary>An engineering drawing.</summary>
    DisegnoTavola,
}

/// <summary>
/// Decides, per PDF, the default class written to the generated <c>pdfs:</c> block.
/// An explicit override always wins; this is only the default.
/// </summary>
public static class PdfClassifier
{
    /// <summary>Filename fragments that mark a schematic drawing—sheet naming convention only.</summary>
    private static readonly string[] TavolaKeywords =
    {
        "tavola", "tavole", "tav-", "schema", "planimetria", "layout", "disegno",
    };

    /// <summary>True when the name suggests an engineering drawing (case-insensitive).</summary>
    public static bool IsTavolaByName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // The match is a substring match, so any name containing "layout" or "schema" anywhere
        // counts as a drawing.
        string lower = name.ToLowerInvariant();
        foreach (string kw in TavolaKeywords)
        {
            if (lower.Contains(kw))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Stable wording for the generated <c>pdfs:</c> block.</summary>
    public static string Label(PdfClass c) => c switch
    {
        PdfClass.Ok => "ok",
        PdfClass.ImmagineNonCercabile => "immagine-non-cercabile",
        PdfClass.DisegnoTavola => "disegno-tavola",
        _ => c.ToString(),
    };

    /// <summary>
    /// Derives <see cref="PdfClass"/> from signals already computed elsewhere:
    /// whether the filename hints at a drawing and whether PdfPig found text.
    /// </summary>
    public static PdfClass Classify(bool isTavola, bool hasText, PdfClass? @override = null)
    {
        if (@override is { } o)
        {
            return o;
        }

        if (isTavola)
        {
            return PdfClass.DisegnoTavola;
        }

        if (hasText)
        {
            return PdfClass.Ok;
        }

        return PdfClass.ImmagineNonCercabile;
    }

    /// <summary>Convenience: runs <see cref="PdfText.Extract" /> once to recall text presence.</summary>
    public static PdfClass Classify(string pdfPath, PdfClass? @override = null)
    {
        bool isTavola = IsTavolaByName(Path.GetFileNameWithoutExtension(pdfPath));
        // This opens and reads the whole PDF just to test for text, which costs a full extraction
        // for every call.
        bool hasText = PdfText.Extract(pdfPath).Length > 0;
        return Classify(isTavola, hasText, @override);
    }
}
