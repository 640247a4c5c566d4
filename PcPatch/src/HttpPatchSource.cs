/*
 * Fetches release data and content objects either over HTTPS or from a local folder, behind the
 * same IPatchSource calls. Small items are read fully into memory under a byte cap, while large
 * objects are streamed into a file by PatchIo.CopyLimitedAsync with their expected size. Both
 * sources signal a missing item with an HttpRequestException that carries a status code, so
 * callers can treat the two alike.
 */
using System.Net;
using System.Net.Http;

namespace PcPatch;

public sealed class HttpPatchSource : IPatchSource, IDisposable
{
    private readonly string _base;
    private readonly HttpClient _http;

    public HttpPatchSource(string baseUrl)
    {
        if (!baseUrl.StartsWith("https://", StringComparison.Ordinal))
            throw new PatchSecurityException("배포 주소는 HTTPS여야 합니다.");
        _base = baseUrl.TrimEnd('/');
        // With redirects off, a 3xx answer is returned as is and fails EnsureSuccess instead of
        // being followed.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(30),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DalvozoLauncher/2");
    }

    /// <summary>
    /// Integer division makes the query change once per 15-second window, so Unix seconds 990 to
    /// 1004 all give "?t=66".
    /// </summary>
    private string Url(string key, bool bust)
        => _base + "/" + key + (bust ? "?t=" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 15) : "");

    public async Task<byte[]> GetSmallAsync(string key, int maxBytes, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(Url(key, bust: true), HttpCompletionOption.ResponseHeadersRead, ct);
        EnsureSuccess(resp, key);
        // A missing Content-Length makes this comparison false, so the per-chunk check below is
        // what still caps the size.
        if (resp.Content.Headers.ContentLength > maxBytes)
            throw new PatchSecurityException("응답이 너무 큽니다.");
        using var s = await resp.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buf = new byte[81920]; int n;
        while ((n = await s.ReadAsync(buf, ct)) > 0)
        {
            // The check runs before writing, so the buffer never exceeds maxBytes, and a body of
            // exactly maxBytes is accepted.
            if (ms.Length + n > maxBytes) throw new PatchSecurityException("응답이 너무 큽니다.");
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    public async Task DownloadAsync(string key, string destFile, long expectedSize, Action<int>? onChunk, CancellationToken ct)
    {
        // Objects are requested without the time query because their keys are content hashes.
        using var resp = await _http.GetAsync(Url(key, bust: false), HttpCompletionOption.ResponseHeadersRead, ct);
        EnsureSuccess(resp, key);
        using var src = await resp.Content.ReadAsStreamAsync(ct);
        await PatchIo.CopyLimitedAsync(src, destFile, expectedSize, onChunk, ct);
    }

    /// <summary>net48's EnsureSuccessStatusCode carries no status code, so a failure is raised
    /// with its own, which MainForm reads to tell a missing release.</summary>
    private static void EnsureSuccess(HttpResponseMessage resp, string key)
    {
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)resp.StatusCode} {key}") { StatusCode = resp.StatusCode };
    }

    public void Dispose() => _http.Dispose();
}

public sealed class FolderPatchSource : IPatchSource, IDisposable
{
    private readonly string _root;

    public FolderPatchSource(string root) => _root = Path.GetFullPath(root);

    private string PathOf(string key) => Path.Combine(_root, key.Replace('/', Path.DirectorySeparatorChar));

    public async Task<byte[]> GetSmallAsync(string key, int maxBytes, CancellationToken ct)
    {
        var fi = new FileInfo(PathOf(key));
        if (!fi.Exists)
            throw new HttpRequestException($"404 {key}") { StatusCode = HttpStatusCode.NotFound };
        if (fi.Length > maxBytes) throw new PatchSecurityException("응답이 너무 큽니다.");
        return await File.ReadAllBytesAsync(fi.FullName, ct);
    }

    public async Task DownloadAsync(string key, string destFile, long expectedSize, Action<int>? onChunk, CancellationToken ct)
    {
        using var src = File.OpenRead(PathOf(key));
        await PatchIo.CopyLimitedAsync(src, destFile, expectedSize, onChunk, ct);
    }

    public void Dispose() { }
}
