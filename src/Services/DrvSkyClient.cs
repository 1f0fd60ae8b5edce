using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrinterToolbox.Services;

internal sealed class DrvSkyException : Exception
{
    public DrvSkyException(string message) : base(message)
    {
    }
}

/// <summary>
/// Reads the 驱动天空 HTML pages. PRINTERTOOLBOX_DRIVER_SITE, when set, replaces AppInfo's
/// address and its fallback.
/// </summary>
internal sealed class DrvSkyClient
{
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    readonly string _site;
    bool _useFallback;

    public DrvSkyClient()
    {
        string site = Environment.GetEnvironmentVariable("PRINTERTOOLBOX_DRIVER_SITE");
        _site = string.IsNullOrWhiteSpace(site) ? null : site.Trim().TrimEnd('/');
    }

    string BaseUrl => _site ?? (_useFallback ? AppInfo.DriverSiteFallbackUrl : AppInfo.DriverSiteUrl);

    public async Task<DrvSearchPage> SearchAsync(string keyword, int page, bool byUpdate, CancellationToken ct)
    {
        string url = $"{BaseUrl}/search?keyword={Uri.EscapeDataString(keyword)}&page={page}&order={(byUpdate ? "date" : "hits")}";
        (string html, string address) = await GetPageAsync(url, ct).ConfigureAwait(false);
        Match info = Regex.Match(html, "class=\"total\">(\\d+)<.*?class=\"page\">(\\d+)<.*?class=\"pages\">(\\d+)<", RegexOptions.Singleline);
        if (!info.Success) throw new DrvSkyException("无法读取驱动天空的搜索结果页面");
        var items = new List<DrvSearchResult>();
        foreach (Match item in Regex.Matches(html, "<li class=\"item\">(.*?)</li>", RegexOptions.Singleline))
        {
            string li = item.Groups[1].Value;
            Match a = Regex.Match(li, "<a class=\"title\" href=\"([^\"]+)\">(.*?)</a>", RegexOptions.Singleline);
            if (!a.Success) continue;
            items.Add(new DrvSearchResult(Text(a.Groups[2].Value), Absolute(address, a.Groups[1].Value),
                Span(li, "size"), Span(li, "date"), Span(li, "hits"), Span(li, "cat")));
        }
        return new DrvSearchPage(int.Parse(info.Groups[2].Value), int.Parse(info.Groups[3].Value), int.Parse(info.Groups[1].Value), items);
    }

    /// <summary>Null when the page holds no driver.</summary>
    public async Task<DrvDriverDetail> GetDetailAsync(string url, CancellationToken ct)
    {
        (string html, string address) = await GetPageAsync(url, ct).ConfigureAwait(false);
        Match name = Regex.Match(html, "<h1 class=\"name\">(.*?)</h1>", RegexOptions.Singleline);
        if (!name.Success) return null;
        var info = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(html, "<li>([^<：]+)：<span>(.*?)</span></li>"))
            info[m.Groups[1].Value.Trim()] = Text(m.Groups[2].Value);
        var specs = new List<KeyValuePair<string, string>>();
        Match intro = Regex.Match(html, "<p class=\"intro\">(.*?)</p>", RegexOptions.Singleline);
        if (intro.Success) specs.Add(new(string.Empty, Text(intro.Groups[1].Value)));
        foreach (Match m in Regex.Matches(html, "<tr><th>(.*?)</th><td>(.*?)</td></tr>", RegexOptions.Singleline))
            specs.Add(new(Text(m.Groups[1].Value), Text(m.Groups[2].Value)));
        string hardwareIds = string.Join("\r\n", Regex.Matches(html, "<code>(.*?)</code>").Cast<Match>().Select(m => Text(m.Groups[1].Value)));
        var downloads = Regex.Matches(html, "<a class=\"down\" href=\"([^\"]+)\" data-file=\"([^\"]*)\">(.*?)</a>").Cast<Match>()
            .Select(m => new DrvDownloadOption(Text(m.Groups[3].Value), Text(m.Groups[2].Value), Absolute(address, m.Groups[1].Value)))
            .ToList();
        string Info(string key) => info.TryGetValue(key, out string value) ? value : string.Empty;
        return new DrvDriverDetail(Text(name.Groups[1].Value), url, Info("驱动类别"), specs, hardwareIds, downloads,
            Info("驱动大小"), Info("语言"), Info("厂商"), Info("下载次数"));
    }

    /// <summary>Cloud-disk links (网盘/云盘) are not direct.</summary>
    public async Task<IReadOnlyList<DrvDirectLink>> GetDownloadLinksAsync(string pageUrl, CancellationToken ct)
    {
        (string html, string address) = await GetPageAsync(pageUrl, ct).ConfigureAwait(false);
        string list = Regex.Match(html, "<ul class=\"down-links\">(.*?)</ul>", RegexOptions.Singleline).Value;
        return Regex.Matches(list, "<a href=\"([^\"]+)\"[^>]*>(.*?)</a>", RegexOptions.Singleline).Cast<Match>()
            .Select(m => new DrvDirectLink(Text(m.Groups[2].Value), Absolute(address, m.Groups[1].Value), !Regex.IsMatch(m.Groups[2].Value, "网盘|云盘")))
            .ToList();
    }

    /// <summary>progress(received, total); total is -1 without a Content-Length. A failed or cancelled download leaves no file.</summary>
    public async Task DownloadAsync(string url, string destination, Action<long, long> progress, CancellationToken ct)
    {
        using HttpResponseMessage response = await GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        long total = response.Content.Headers.ContentLength ?? -1;
        long received = 0;
        try
        {
            // Disposing the response ends a read that waits on a stalled connection.
            using (ct.Register(response.Dispose))
            using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (FileStream target = File.Create(destination))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                    received += read;
                    progress?.Invoke(received, total);
                }
            }
            if (total >= 0 && received != total) throw new DrvSkyException($"下载不完整：收到 {received} / {total} 字节");
        }
        catch (Exception ex)
        {
            try { File.Delete(destination); } catch { }
            ct.ThrowIfCancellationRequested();
            if (ex is IOException || ex is HttpRequestException || ex is ObjectDisposedException) throw new DrvSkyException("下载中断：" + ex.Message);
            throw;
        }
    }

    /// <summary>Replaces the characters Windows forbids in file names.</summary>
    public static string SafeFileName(string name)
    {
        string safe = new string((name ?? string.Empty).Select(c => c < 32 || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        return safe.Length == 0 ? "driver" : safe;
    }

    /// <summary>The page and the address it came from (after a fallback), for its relative links.</summary>
    async Task<(string Html, string Address)> GetPageAsync(string url, CancellationToken ct)
    {
        using HttpResponseMessage response = await GetAsync(url, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        return (await response.Content.ReadAsStringAsync().ConfigureAwait(false), response.RequestMessage.RequestUri.AbsoluteUri);
    }

    async Task<HttpResponseMessage> GetAsync(string url, HttpCompletionOption option, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            try
            {
                response = await _http.GetAsync(url, option, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException) when (_site == null && url.StartsWith(AppInfo.DriverSiteUrl, StringComparison.OrdinalIgnoreCase))
            {
                // HTTPS 失败时改用 HTTP 地址，之后的请求都走回退地址
                _useFallback = true;
                url = AppInfo.DriverSiteFallbackUrl + url.Substring(AppInfo.DriverSiteUrl.Length);
                response = await _http.GetAsync(url, option, ct).ConfigureAwait(false);
            }
        }
        catch (HttpRequestException ex)
        {
            throw new DrvSkyException("无法连接驱动天空：" + (ex.InnerException ?? ex).Message);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new DrvSkyException("连接驱动天空超时，请检查网络后重试");
        }
        if (!response.IsSuccessStatusCode)
        {
            int code = (int)response.StatusCode;
            response.Dispose();
            throw new DrvSkyException(code == 404 ? "驱动天空上没有这个页面（404）" : $"驱动天空返回错误：HTTP {code}");
        }
        return response;
    }

    static string Absolute(string pageUrl, string href) => new Uri(new Uri(pageUrl), WebUtility.HtmlDecode(href)).AbsoluteUri;

    static string Span(string html, string cls)
    {
        Match m = Regex.Match(html, $"<span class=\"{cls}\">(.*?)</span>", RegexOptions.Singleline);
        return m.Success ? Text(m.Groups[1].Value) : string.Empty;
    }

    static string Text(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", string.Empty)).Trim();
}
