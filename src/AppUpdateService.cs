/*
 * Checks a remote update manifest against the running assembly's version and drives the version
 * gate that other code reads through Gate. CheckAsync starts at most one background RunCheck at a
 * time. RunCheck fetches the bytes within eight seconds, parses them, sets the gate, and publishes
 * the state, status text and manifest before raising Changed. Gate expiry also publishes an
 * Expired state. Dispose marks the service closed, cancels any running fetch, releases the gate
 * and transport, and disposes the lifetime source only after an outstanding check ends.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

internal sealed class AppUpdateService : IDisposable
{
    internal const string DownloadUrl = "https://download.updates.example/latest";
    internal const string ManifestUrl = "https://download.updates.example/update.json";
    private readonly Func<CancellationToken, Task<byte[]>> fetch;
    private readonly Func<DateTimeOffset> clock;
    private readonly Action<string> opener;
    /// <summary>
    /// Set only by the parameterless path. When the injected constructor is used, the caller owns
    /// whatever the fetcher uses.
    /// </summary>
    private readonly IDisposable transport;
    private readonly Version current;
    private readonly object sync = new object();
    /// <summary>
    /// Linked into every fetch so that Dispose can cancel a check in flight.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Holds the in-flight check's task; it is read and cleared only under sync.
    /// </summary>
    private Task checking;
    private bool closed;
    internal readonly AppVersionGate Gate;
    internal event Action Changed;
    internal AppUpdateState State { get; private set; }
    internal string Status { get; private set; }
    internal AppUpdateManifest Manifest { get; private set; }

    internal AppUpdateService()
        : this(new AppUpdateHttp())
    { }

    private AppUpdateService(AppUpdateHttp http)
        : this(
            token => http.Fetch(token), () => DateTimeOffset.UtcNow,
            url => System.Diagnostics.Process.Start(url),
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version)
    {
        transport = http;
    }
    internal AppUpdateService(
        Func<CancellationToken, Task<byte[]>> fetcher,
        Func<DateTimeOffset> now, Action<string> open, Version version)
    {
        // All four dependencies are required; a null throws ArgumentNullException with no
        // parameter name.
        if (fetcher == null || now == null || open == null || version == null)
            throw new ArgumentNullException();
        fetch = fetcher; clock = now; opener = open; current = version;
        // The gate shares the injected clock, so expiry follows the same time source as manifest
        // parsing.
        Gate = new AppVersionGate(clock);
        Gate.Expired += LeaseExpired;
        Status = "尚未检查版本。版本未通过验证，暂不能登录现货网或查询货源；请更新后重新检查";
    }
    private void LeaseExpired()
    {
        // Publishes only if the gate really reports not allowed, and clears the manifest.
        if (!Gate.Allowed)
            Publish(AppUpdateState.Expired,
                "版本验证已过期，请重新检查。版本未通过验证，暂不能登录现货网或查询货源；请更新后重新检查", null);
    }
    internal void OpenDownload()
    {
        opener(DownloadUrl);
    }
    internal Task CheckAsync(CancellationToken token)
    {
        lock (sync) {
            // After Dispose, callers get an already completed task and no check starts.
            if (closed) return Task.FromResult(0);
            // A concurrent caller receives the running check's task, and its own token is ignored.
            if (checking != null) return checking;
            var done = new TaskCompletionSource<bool>();
            checking = done.Task;
            // The returned task only ever completes successfully, because RunCheck catches every
            // failure, publishes it, and then sets done in finally.
            Task.Run(() => RunCheck(token, done));
            return done.Task;
        }
    }
    private async Task RunCheck(CancellationToken token,
        TaskCompletionSource<bool> done)
    {
        try {
            // Whether the gate was open before the check only selects the wording; the previous
            // manifest stays visible while checking.
            bool wasAllowed = Gate.Allowed;
            Publish(AppUpdateState.Checking,
                wasAllowed ? "正在重新检查版本；现有验证仍在有效期内，可继续使用。" : "正在检查版本，请稍候。版本未通过验证，暂不能登录现货网或查询货源；请更新后重新检查",
                Manifest);
            using (var request = CancellationTokenSource.CreateLinkedTokenSource(
                token, lifetime.Token)) {
                // The eight-second cap covers any fetcher, not just the HTTP one, which has its
                // own matching timeout.
                request.CancelAfter(TimeSpan.FromSeconds(8));
                var cancelled = new TaskCompletionSource<bool>();
                using (request.Token.Register(() => cancelled.TrySetResult(true)))
                {
                    var fetching = fetch(request.Token);
                    // Racing against the cancellation signal keeps a fetcher that ignores its
                    // token from holding the check open past the timeout or Dispose.
                    var winner = await Task.WhenAny(fetching, cancelled.Task)
                        .ConfigureAwait(false);
                    if (winner != fetching)
                    {
                        // The abandoned fetch's exception is read here so that it does not surface
                        // as an unobserved task exception.
                        fetching.ContinueWith(failed => { var ignored = failed.Exception; },
                            TaskContinuationOptions.OnlyOnFaulted);
                        throw new OperationCanceledException(request.Token);
                    }
                    var raw = await fetching.ConfigureAwait(false);
                    request.Token.ThrowIfCancellationRequested();
                    var manifest = AppUpdateManifest.Parse(raw, clock());
                    // With current 1.2 and minimum 1.3 the result is RequiredUpdate and the gate
                    // closes. With current 1.3 and latest 1.4 it is OptionalUpdate. With current
                    // 1.5 and latest 1.4 it is Current, with the higher-than-server text.
                    var minimum = current < manifest.Minimum;
                    var ok = minimum ? "必须更新后使用。"
                        : current < manifest.Latest ? "有新版本，当前版本仍受支持。"
                        : current > manifest.Latest ? "当前版本高于服务器版本，仍受支持；未降级。"
                        : "版本验证通过，当前与服务器版本相同。";
                    lock (sync)
                        if (closed) return;
                    Gate.Set(!minimum);
                    Publish(minimum ? AppUpdateState.RequiredUpdate
                        : current < manifest.Latest ? AppUpdateState.OptionalUpdate
                        : AppUpdateState.Current,
                        ok + (minimum ? "版本未通过验证，暂不能登录现货网或查询货源；请更新后重新检查" : ""), manifest);
                }
            }
        } catch (OperationCanceledException) {
            // Any cancellation closes the gate, whether it came from the caller, the timeout or
            // Dispose.
            Gate.Set(false);
            Publish(AppUpdateState.Failed,
                "无法检查版本：检查已取消或超时。版本未通过验证，暂不能登录现货网或查询货源；请更新后重新检查", null);
        } catch {
            Gate.Set(false);
            Publish(AppUpdateState.Failed,
                "无法检查版本：网络不可用或更新清单无效。版本未通过验证，暂不能登录现货网或查询货源；请更新后重新检查", null);
        } finally {
            // checking is cleared before done completes, so a caller woken by done can start a
            // fresh check.
            lock (sync) { checking = null; }
            done.TrySetResult(true);
        }
    }
    private void Publish(AppUpdateState state, string text, AppUpdateManifest manifest)
    {
        // The lock keeps State, Status and Manifest consistent with one another, while handlers
        // run outside it on the publishing thread.
        lock (sync) {
            if (closed) return;
            State = state; Status = text; Manifest = manifest;
        }
        // Copying the delegate first means that Dispose nulling Changed mid-publish does not break
        // the loop. Each handler is isolated, so a throwing handler does not stop the rest.
        var changed = Changed;
        if (changed != null)
            foreach (Action handler in changed.GetInvocationList())
                try { handler(); } catch { }
    }
    public void Dispose()
    {
        Task check;
        lock (sync)
        {
            // Repeated Dispose calls return here.
            if (closed) return;
            closed = true;
            State = AppUpdateState.Closed;
            Changed = null;
            check = checking;
        }
        lifetime.Cancel();
        Gate.Expired -= LeaseExpired;
        Gate.Dispose();
        if (transport != null) transport.Dispose();
        // A running check still uses a token linked to lifetime, so disposal waits until that
        // check has finished.
        if (check == null) { lifetime.Dispose(); return; }
        check.ContinueWith(_ => lifetime.Dispose());
    }
}
internal sealed class AppUpdateHttp : IDisposable
{
    private readonly HttpClient http;
    /// <summary>
    /// Redirects, cookies and credentials are all disabled for the manifest request.
    /// </summary>
    internal AppUpdateHttp()
        : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false,
            UseDefaultCredentials = false, Credentials = null })
    { }
    internal AppUpdateHttp(HttpMessageHandler handler)
    {
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
    }
    internal async Task<byte[]> Fetch(CancellationToken token)
    {
        using (var request = new HttpRequestMessage(HttpMethod.Get,
            AppUpdateService.ManifestUrl))
        {
            // Asks caches not to serve or keep the manifest.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            // Reading headers first lets the body be streamed and capped instead of buffered
            // whole.
            using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false))
            {
                // A missing Content-Length compares false here, so such bodies are left to the
                // byte cap in the loop.
                if (response.StatusCode != System.Net.HttpStatusCode.OK ||
                    response.Content.Headers.ContentLength > 65536)
                    throw new System.IO.InvalidDataException();
                using (var stream = await response.Content.ReadAsStreamAsync()
                    .ConfigureAwait(false))
                using (var output = new System.IO.MemoryStream())
                {
                    var buffer = new byte[4096];
                    int count;
                    while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, token)
                        .ConfigureAwait(false)) > 0)
                    {
                        // The cap is 65536 bytes. Sixteen full 4096-byte reads reach it exactly,
                        // and one more byte throws.
                        if (output.Length + count > 65536)
                            throw new System.IO.InvalidDataException();
                        output.Write(buffer, 0, count);
                    }
                    return output.ToArray();
                }
            }
        }
    }
    public void Dispose() { http.Dispose(); }
}
