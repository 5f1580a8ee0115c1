/*
 * An HTTP client for one site that logs in with a form post, sends a single resource refresh and
 * confirms it by rereading the list page. Every request goes through Request and then RequestCore,
 * which follows up to six redirects by hand and turns each 301, 302 or 303 into a GET. It refuses
 * any other redirect and any redirect of a refresh post. Calls to /Resources/Search are serialized
 * by a one-slot semaphore and spaced at least five seconds apart, using a clock and delay that can
 * be injected. With the default handler, the cookie container carries the session from Login into
 * Refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal sealed class SiteClient : IRefreshClient, IDisposable
{
    private readonly HttpClient client;
    /// <summary>
    /// Milliseconds clock and delay used only for search spacing; by default they are a Stopwatch
    /// started in the constructor and Task.Delay.
    /// </summary>
    private readonly Func<double> searchClock;
    private readonly Func<TimeSpan, CancellationToken, Task> searchDelay;
    private readonly SemaphoreSlim searchGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Clock reading taken just before the latest search send; null until the first search, so the
    /// first search never waits.
    /// </summary>
    private double? lastSearchStart;

    internal SiteClient() : this(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        CookieContainer = new CookieContainer(),
        UseCookies = true
    })
    {
    }

    internal SiteClient(HttpMessageHandler handler)
        : this(handler, null, null)
    {
    }

    internal SiteClient(HttpMessageHandler handler, Func<double> clock, Func<TimeSpan, CancellationToken, Task> delay)
    {
        Stopwatch watch = Stopwatch.StartNew();
        searchClock = clock ?? delegate { return watch.Elapsed.TotalMilliseconds; };
        searchDelay = delay ?? delegate(TimeSpan wait, CancellationToken ct) { return Task.Delay(wait, ct); };
        client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        client.DefaultRequestHeaders.Referrer = new Uri(Site.Origin, "/User/D");
    }

    internal async Task<string> Request(Uri url, string user, string password, CancellationToken token, string refreshUser = null)
    {
        // Every target, including later redirect targets, is passed through Site.SafeUrl before
        // anything is sent.
        url = Site.SafeUrl(url.AbsoluteUri);
        return await RequestCore(url, user, password, token, refreshUser).ConfigureAwait(false);
    }

    private async Task<string> RequestCore(Uri url, string user, string password, CancellationToken token, string refreshUser)
    {
        // Records whether this call holds searchGate, so the finally block releases it exactly
        // once across redirects, exceptions and cancellation.
        bool searchGated = false;
        try
        {
            // refreshUser takes priority when building the body, so a refresh post carries only
            // the User field.
            bool post = user != null || refreshUser != null;
            // Fixed from the starting URL and used to spot a search redirected to login; the check
            // at 181 uses the current URL, so a redirect into search is also gated.
            bool searchResource = url.AbsolutePath.Equals("/Resources/Search", StringComparison.OrdinalIgnoreCase);
            for (int attempt = 0; attempt < 6; attempt++)
            {
                HttpMethod method = post ? HttpMethod.Post : HttpMethod.Get;
                using (HttpRequestMessage request = new HttpRequestMessage(method, url))
                {
                    if (refreshUser != null)
                    {
                        request.Content = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("User", refreshUser)
                        });
                    }
                    else if (post)
                    {
                        request.Content = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("UserName", user),
                            new KeyValuePair<string, string>("Password", password)
                        });
                    }
                    if (url.AbsolutePath.Equals("/Resources/Search", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!searchGated)
                        {
                            await searchGate.WaitAsync(token).ConfigureAwait(false);
                            searchGated = true;
                        }
                        if (lastSearchStart.HasValue)
                        {
                            // Example: last start 1000 ms, now 3200 ms gives 5000 − 2200 = 2800 ms
                            // of delay; now 6500 ms gives a negative value and no delay. Ceiling
                            // rounds fractional waits up so the gap never falls below 5000 ms.
                            double waitMs = 5000 - (searchClock() - lastSearchStart.Value);
                            if (waitMs > 0)
                            {
                                await searchDelay(TimeSpan.FromMilliseconds(Math.Ceiling(waitMs)), token).ConfigureAwait(false);
                            }
                        }
                        token.ThrowIfCancellationRequested();
                        // Stamped before sending, so spacing is measured from one send's start to
                        // the next.
                        lastSearchStart = searchClock();
                    }
                    HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, token);
                    using (response)
                    {
                        int status = (int)response.StatusCode;
                        if (status >= 300 && status < 400)
                        {
                            if (refreshUser != null)
                            {
                                throw new InvalidOperationException("刷新请求发生跳转，结果无法确认，不重复发送。");
                            }
                            if ((status != 301 && status != 302 && status != 303) || response.Headers.Location == null)
                            {
                                throw new InvalidOperationException("无法安全处理网站跳转，已停止，不重发请求。");
                            }
                            // Relative Location headers resolve against the current URL.
                            url = Site.SafeUrl(new Uri(url, response.Headers.Location).AbsoluteUri);
                            if (searchResource && url.AbsolutePath.TrimEnd('/').Equals("/User/Login", StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException("搜索请求被重定向至登录页，已停止，请重新登录并核对权限。");
                            }
                            // Later attempts are GETs with no body, because the form branches need
                            // post or refreshUser.
                            post = false;
                            continue;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new InvalidOperationException("网站返回 HTTP " + status + "，已停止。");
                        }
                        byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                        return Encoding.UTF8.GetString(bytes);
                    }
                }
            }
            // Reached only when all six responses were redirects.
            throw new InvalidOperationException("网站跳转次数过多，已停止。");
        }
        finally
        {
            if (searchGated)
            {
                searchGate.Release();
            }
        }
    }

    public async Task Login(string user, string password, CancellationToken token)
    {
        await Request(new Uri(Site.Origin, "/User/Login"), null, null, token);
        await Request(new Uri(Site.Origin, "/User/Login"), user, password, token);
        string page = await Request(new Uri(Site.Origin, "/User/D"), null, null, token);
        // Login success is decided only by Site.CheckLogin on the /User/D page, not by the post's
        // response.
        Site.CheckLogin(page);
    }

    public async Task Refresh(CancellationToken token, Action<string> log)
    {
        string before = await Request(new Uri(Site.Origin, "/User/D"), null, null, token);
        Site.CheckLogin(before);
        string oldTimes;
        try
        {
            oldTimes = Site.Times(before);
        }
        catch (InvalidOperationException)
        {
            // A list that cannot be parsed is logged and rethrown before any refresh is sent.
            log("刷新前只读诊断（未发送刷新请求）：" + Site.DescribeList(before));
            throw;
        }
        log("刷新前首个资源日期/时间：" + oldTimes.Split('|')[0]);
        // Chooses the refresh route: a page with an onclick calling RefreshRes() gets a post of
        // the user value to /User/RefreshUserRes; otherwise the URL from Site.RefreshUrl is
        // fetched with GET.
        bool userRefreshControl = System.Text.RegularExpressions.Regex.IsMatch(
            before, "\\bonclick\\s*=\\s*[\"']RefreshRes\\(\\)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        string refreshUser = userRefreshControl ? Site.RefreshUser(before) : null;
        Uri refreshUrl = userRefreshControl
            ? new Uri(Site.Origin, "/User/RefreshUserRes")
            : Site.RefreshUrl(before);

        log("发送一次刷新请求……");
        // Sent once; nothing in this method resends it, even when confirmation fails.
        string refreshResponse = await Request(refreshUrl, null, null, token, refreshUser);
        if (userRefreshControl)
        {
            Site.CheckRefreshResponse(refreshResponse);
        }

        // Give the site time to commit the refresh before reading the list.
        // Up to three 3-second waits; confirmation still comes only from a
        // later List read.
        for (int confirmation = 0; confirmation < 4; confirmation++)
        {
            // The first reread happens at once, and only the later ones wait.
            if (confirmation > 0)
            {
                await Task.Delay(3000, token);
            }
            string after = await Request(new Uri(Site.Origin, "/User/D"), null, null, token);
            Site.CheckLogin(after);
            string newTimes = Site.Times(after);
            // Compares the whole Times strings, while the log shows only the part before the first
            // '|'.
            if (oldTimes != newTimes)
            {
                log("已验证：当前列表资源日期/时间发生变化，重读首项为 " + newTimes.Split('|')[0] + "。仅核对当前列表页。");
                return;
            }
        }
        throw new InvalidOperationException("已发送一次刷新，但重新加载列表后日期/时间未变化，结果无法确认。已停止，不重复刷新。同日只显示月日、同一分钟刷新或网站限制均可能导致无可见变化。");
    }

    public void Dispose()
    {
        // Disposes the HttpClient, which also disposes the handler it was built with.
        client.Dispose();
    }
}
