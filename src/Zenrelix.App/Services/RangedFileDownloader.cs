using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Velopack.Sources;

namespace Zenrelix.App.Services;

/// <summary>
/// Downloader Velopack che scarica i file grandi a blocchi, con richieste HTTP Range in sequenza accodate nel file di
/// destinazione, riportando la percentuale di avanzamento; i file piccoli o di dimensione ignota vanno con una GET unica.
/// </summary>
internal sealed class RangedFileDownloader : IFileDownloader
{
    private static readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = true });
    private const long ChunkSize = 4L * 1024 * 1024;          // 4 MB per chunk
    private const long LargeFileThreshold = 10L * 1024 * 1024; // sotto, una GET unica basta

    public async Task DownloadFile(string url, string targetFile, Action<int> progress, IDictionary<string, string>? headers, double timeout, CancellationToken cancelToken)
    {
        var firstReq = BuildRequest(HttpMethod.Head, url, headers);
        var headResp = await _http.SendAsync(firstReq, cancelToken);
        headResp.EnsureSuccessStatusCode();
        var total = headResp.Content.Headers.ContentLength;

        // The target is created before any GET, so a failed request leaves an empty or truncated
        // file behind.
        await using var fs = File.Create(targetFile);
        // A missing Content-Length or a file of at most 10 MB goes in one GET; only a known larger
        // size is split into chunks.
        if (total is null or <= LargeFileThreshold)
        {
            var getReq = BuildRequest(HttpMethod.Get, url, headers);
            var resp = await _http.SendAsync(getReq, HttpCompletionOption.ResponseHeadersRead, cancelToken);
            resp.EnsureSuccessStatusCode();
            await resp.Content.CopyToAsync(fs, cancelToken);
            progress?.Invoke(100);
            return;
        }

        long downloaded = 0;
        while (downloaded < total.Value)
        {
            // Range ends are inclusive: for a 25 MB file the first chunk is 0–4194303, and the
            // last ends at total minus one.
            var end = Math.Min(downloaded + ChunkSize - 1, total.Value - 1);
            var req = BuildRequest(HttpMethod.Get, url, headers);
            req.Headers.Range = new RangeHeaderValue(downloaded, end);
            var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancelToken);
            resp.EnsureSuccessStatusCode();   // 206 atteso; Velopack verifica poi SHA/dimensione del pacchetto
            // A server that ignores Range answers 200 with the whole file, which then replaces
            // what was written and ends the download.
            if (resp.StatusCode != HttpStatusCode.PartialContent) { fs.SetLength(0); await resp.Content.CopyToAsync(fs, cancelToken); progress?.Invoke(100); return; }
            // Each body is appended to the same stream, so chunks must be requested strictly in
            // order.
            await resp.Content.CopyToAsync(fs, cancelToken);
            downloaded = end + 1;
            // For example, 8 MB downloaded out of 25 MB reports 32.
            progress?.Invoke((int)(downloaded * 100 / total.Value));
            cancelToken.ThrowIfCancellationRequested();
        }
    }

    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers, double timeout)
    {
        var req = BuildRequest(HttpMethod.Get, url, headers);
        var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync();
    }

    public async Task<string> DownloadString(string url, IDictionary<string, string>? headers, double timeout)
    {
        var req = BuildRequest(HttpMethod.Get, url, headers);
        var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync();
    }

    private static HttpRequestMessage BuildRequest(HttpMethod method, string url, IDictionary<string, string>? headers)
    {
        var req = new HttpRequestMessage(method, url);
        if (headers != null)
            foreach (var kv in headers)
                req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        return req;
    }
}
