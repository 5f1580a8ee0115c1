/*
 * Gates network work on a time-limited version approval and parses a strictly shaped update
 * manifest. AppVersionGate holds the approval flag, a 15-minute validity window and one
 * cancellation source per grant. Revoking the approval, or letting it expire, cancels that source
 * and raises Blocked; expiry then also raises Expired. AppVersionHandler links each HTTP request's
 * token to the current grant, so a revocation aborts requests already in flight. AppUpdateManifest
 * reads a small JSON object by hand and rejects any deviation with FormatException.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Globalization;

internal sealed class AppVersionGate : IDisposable {
    internal const string BlockedMessage = "版本未通过验证，暂不能登录现货网或查询货源；请更新后重新检查";
    private readonly Func<DateTimeOffset> clock;
    private readonly Timer expiryTimer;
    private readonly object sync = new object();
    /// <summary>
    /// Every source ever used as an epoch is kept here so that Dispose can cancel and dispose all
    /// of them, not just the current one.
    /// </summary>
    private readonly List<CancellationTokenSource> epochs = new List<CancellationTokenSource>();
    /// <summary>
    /// Cancelled when approval ends. It is replaced, not reset, on the next grant, so tokens linked
    /// earlier stay cancelled.
    /// </summary>
    private CancellationTokenSource epoch = new CancellationTokenSource();
    private DateTimeOffset verifiedUntil;
    private bool allowed;
    private bool closed;
    private bool retired;
    private Action blocked;
    private Action expired;
    /// <summary>
    /// Add and remove retry a compare-exchange until no concurrent change slipped in, so
    /// subscribing needs no lock.
    /// </summary>
    internal event Action Blocked { add { Action handler; do { handler = blocked; } while (Interlocked.CompareExchange(ref blocked, handler + value, handler) != handler); } remove { Action handler; do { handler = blocked; } while (Interlocked.CompareExchange(ref blocked, handler - value, handler) != handler); } }
    internal event Action Expired { add { Action handler; do { handler = expired; } while (Interlocked.CompareExchange(ref expired, handler + value, handler) != handler); } remove { Action handler; do { handler = expired; } while (Interlocked.CompareExchange(ref expired, handler - value, handler) != handler); } }
    internal AppVersionGate(Func<DateTimeOffset> now) {
        clock = now;
        epochs.Add(epoch);
        // The timer is created stopped. Set(true) starts it with a one-second period, and each
        // tick runs the expiry check.
        expiryTimer = new Timer(new TimerCallback(delegate { CheckExpiry(); }), null, Timeout.Infinite, Timeout.Infinite);
    }
    internal bool Allowed { get { CheckExpiry(); lock (sync) { return !closed && allowed; } } }
    internal void CheckExpiry() {
        CancellationTokenSource cancel;
        Action stop, expire;
        lock (sync) {
            // Nothing happens when the gate is closed, already blocked, or still inside the
            // window. For example, with a grant at 10:00 the cutoff is 10:15, and the first check
            // at or after 10:15 expires it.
            if (closed || !allowed || clock() < verifiedUntil) return;
            allowed = false; retired = true;
            // The source and handlers are captured under the lock but used after it is released,
            // so subscribers never run while the lock is held.
            cancel = epoch; stop = blocked; expire = expired;
            expiryTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        CancelAndNotify(cancel, stop);
        Notify(expire);
    }
    private static void Notify(Action handlers) {
        if (handlers == null) return;
        // Each subscriber is called on its own and its exceptions are swallowed, so one failing
        // handler cannot stop the rest from running.
        foreach (Action handler in handlers.GetInvocationList()) { try { handler(); } catch { } }
    }
    private static void CancelAndNotify(CancellationTokenSource cancel, Action stop) {
        // Cancel can rethrow exceptions from token callbacks as AggregateException, or throw
        // ObjectDisposedException after Dispose. Neither may stop the notification that follows.
        try { cancel.Cancel(); } catch (ObjectDisposedException) { } catch (AggregateException) { }
        Notify(stop);
    }
    internal void Demand() { if (!Allowed) throw new AppVersionException(); }
    /// <summary>
    /// The caller owns the returned linked source and must dispose it. It cancels when the caller's
    /// token, the lifetime token, or the current epoch cancels.
    /// </summary>
    internal CancellationTokenSource Link(CancellationToken token, CancellationToken lifetime = default(CancellationToken)) {
        CheckExpiry();
        lock (sync) { if (closed || !allowed) throw new AppVersionException(); return CancellationTokenSource.CreateLinkedTokenSource(token, lifetime, epoch.Token); }
    }
    internal void Set(bool value) {
        // Running the expiry check first makes an already lapsed grant cancel its epoch and notify
        // before it is renewed.
        if (value) CheckExpiry();
        CancellationTokenSource cancel = null;
        Action stop = null;
        lock (sync) {
            if (closed) return;
            allowed = value;
            if (value) {
                // A fresh source is needed only after a revocation or expiry, because the retired
                // one is already cancelled.
                if (retired) { epoch = new CancellationTokenSource(); epochs.Add(epoch); retired = false; }
                verifiedUntil = clock().AddMinutes(15.0);
                expiryTimer.Change(TimeSpan.FromSeconds(1.0), TimeSpan.FromSeconds(1.0));
            }
            else { retired = true; cancel = epoch; stop = blocked; expiryTimer.Change(Timeout.Infinite, Timeout.Infinite); }
        }
        if (cancel != null) CancelAndNotify(cancel, stop);
    }
    public void Dispose() {
        CancellationTokenSource[] all;
        Action stop;
        lock (sync) {
            if (closed) return;
            closed = true; allowed = false; retired = true;
            // The list is copied and cleared under the lock, and the handlers are detached, so
            // later calls find nothing to act on.
            all = epochs.ToArray(); epochs.Clear();
            stop = blocked; blocked = null; expired = null;
        }
        expiryTimer.Dispose();
        foreach (CancellationTokenSource value in all) CancelAndNotify(value, null);
        Notify(stop);
        foreach (CancellationTokenSource value in all) value.Dispose();
    }
}
internal sealed class AppVersionException : InvalidOperationException {
    internal AppVersionException() : base(AppVersionGate.BlockedMessage) { }
}
internal sealed class AppVersionHandler : DelegatingHandler {
    private readonly AppVersionGate gate;
    internal AppVersionHandler(AppVersionGate policy, HttpMessageHandler inner) : base(inner) { gate = policy; }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        // Linking comes before the request is sent, so a revocation during the send cancels it.
        // Link throws AppVersionException when the gate is not open.
        using (CancellationTokenSource cancel = gate.Link(token)) { gate.Demand(); return await base.SendAsync(request, cancel.Token).ConfigureAwait(false); }
    }
}
internal sealed class AppUpdateManifest {
    internal const int MaxBytes = 65536;
    internal Version Latest, Minimum;
    internal DateTimeOffset PublishedAt;
    internal string Notes;
    internal static Version ParseVersion(string text) {
        // Four dot-separated parts of at most five digits with no leading zeros give at most 5×4+3
        // = 23 characters.
        if (text == null || text.Length > 23 || !Regex.IsMatch(text, @"\A(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\z"))
            throw new FormatException();
        Version version = new Version(text);
        // Five digits allow values up to 99999, so each part is checked against 65535 separately.
        if (version.Major > 65535 || version.Minor > 65535 || version.Build > 65535 || version.Revision > 65535) throw new FormatException();
        return version;
    }
    internal static AppUpdateManifest Parse(byte[] bytes, DateTimeOffset now) {
        if (bytes == null || bytes.Length == 0 || bytes.Length > MaxBytes) throw new FormatException();
        string text = new UTF8Encoding(false, true).GetString(bytes);
        int pos = 0; Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
        // Only flat objects are accepted. Each value is either a JSON string or the bare digit 1.
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = AppUpdateManifest.MaxBytes, RecursionLimit = 4 }; Skip(text, ref pos); Expect(text, ref pos, '{'); Skip(text, ref pos);
        while (pos < text.Length && text[pos] != '}') {
            string key = ReadString(text, ref pos, serializer); Skip(text, ref pos); Expect(text, ref pos, ':'); Skip(text, ref pos);
            // Only the single character 1 is read here, so input such as 10 fails at the next
            // comma-or-brace check.
            object value; if (pos < text.Length && text[pos] == '"') value = ReadString(text, ref pos, serializer); else { Expect(text, ref pos, '1'); value = 1; }
            // A repeated key is rejected rather than overwritten.
            if (values.ContainsKey(key)) throw new FormatException(); values.Add(key, value); Skip(text, ref pos);
            if (pos < text.Length && text[pos] == '}') break;
            // A trailing comma before the closing brace is rejected.
            Expect(text, ref pos, ','); Skip(text, ref pos); if (pos >= text.Length || text[pos] == '}') throw new FormatException();
        }
        // Exactly six keys are required: schemaVersion plus the five text fields read below. Any
        // extra or missing key fails.
        Expect(text, ref pos, '}'); Skip(text, ref pos); if (pos != text.Length || values.Count != 6) throw new FormatException();
        object schema; if (!values.TryGetValue("schemaVersion", out schema) || !(schema is int) || (int)schema != 1) throw new FormatException();
        AppUpdateManifest result = new AppUpdateManifest { Latest = ParseVersion(Text(values, "latestVersion", 23)), Minimum = ParseVersion(Text(values, "minSupportedVersion", 23)), Notes = Text(values, "releaseNotes", 4000) };
        // The minimum version may equal the latest but not exceed it. The download URL must match
        // one fixed value exactly.
        if (result.Minimum > result.Latest || Text(values, "downloadUrl", 100) != "https://download.updates.example/latest") throw new FormatException();
        string publishedAt = Text(values, "publishedAt", 20);
        // The timestamp must be UTC with a literal Z, fall between the years 2020 and 2100, and be
        // no more than one day past now.
        if (!DateTimeOffset.TryParseExact(publishedAt, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result.PublishedAt)
            || result.PublishedAt.Year < 2020 || result.PublishedAt.Year > 2100 || result.PublishedAt > now.AddDays(1.0)) throw new FormatException();
        // The notes may contain carriage return, line feed and tab, but no other control
        // characters.
        foreach (char c in result.Notes) if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t') throw new FormatException();
        return result;
    }
    private static string Text(Dictionary<string, object> values, string key, int max) {
        object value; if (!values.TryGetValue(key, out value) || !(value is string)) throw new FormatException();
        string text = (string)value; if (string.IsNullOrWhiteSpace(text) || text.Length > max) throw new FormatException(); return text;
    }
    private static void Skip(string text, ref int pos) { while (pos < text.Length && (text[pos] == ' ' || text[pos] == '\r' || text[pos] == '\n' || text[pos] == '\t')) pos++; }
    private static void Expect(string text, ref int pos, char c) { if (pos >= text.Length || text[pos++] != c) throw new FormatException(); }
    private static string ReadString(string text, ref int pos, JavaScriptSerializer serializer) {
        int start = pos; Expect(text, ref pos, '"');
        while (pos < text.Length) {
            // The escapes are only validated here. Decoding is left to the serializer, which
            // receives the whole quoted token including both quotes.
            char c = text[pos++]; if (c == '"') return serializer.Deserialize<string>(text.Substring(start, pos - start)); if (c < 0x20) throw new FormatException();
            if (c == '\\') { if (pos >= text.Length) throw new FormatException(); c = text[pos++]; if (c == 'u') { for (int i = 0; i < 4; i++) { if (pos >= text.Length || !Uri.IsHexDigit(text[pos++])) throw new FormatException(); } } else if ("\"\\/bfnrt".IndexOf(c) < 0) throw new FormatException(); }
        }
        throw new FormatException();
    }
}
