using System.Text.RegularExpressions;

namespace Zenrelix.Engine.Search;

/// <summary>
/// Engine 全域的 regex source generator（<see cref="GeneratedRegexAttribute"/>）。
/// 比對程式在 build 期產生，執行期不另外建構 <see cref="Regex"/>。
/// </summary>
internal static partial class ZenrelixRegex
{
    /// <summary>FtsTokenize：以連續的非字母數字字元（含 Unicode）切詞。</summary>
    [GeneratedRegex(@"[^\p{L}\p{N}]+", RegexOptions.None)]
    public static partial Regex FtsTokenSplitter();

    /// <summary>ATX 標題：<c>^#{1,6}\s+(.+)$</c> multiline。</summary>
    [GeneratedRegex(@"^#{1,6}\s+(.+)$", RegexOptions.Multiline)]
    public static partial Regex AtxHeading();
}
