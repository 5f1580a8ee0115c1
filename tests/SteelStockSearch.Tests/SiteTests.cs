/*
 * Exercises the update check and version gate, the login and refresh flows of two listing sites,
 * the daytime guard on refresh posts and the random refresh interval. The fake sites are Answer
 * handlers whose lambdas branch on request path, method and body and return canned pages or JSON.
 * Tests drive SearchSession, SiteClient and MysspClient through them and assert on counters kept
 * in the fakes. A gate built by AppUpdateService is attached to a session so that a blocked gate
 * stops requests before they reach the handler.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class SiteTests {
    /// <summary>
    /// The program's own version, read from the assembly that defines MainWindow; manifests built
    /// from it let the check see an equal or a higher version.
    /// </summary>
    static readonly Version Program = typeof(MainWindow).Assembly.GetName().Version;
    /// <summary>
    /// Inserts latest and minimum verbatim into fixed JSON. Extra is appended raw before the
    /// closing brace, so a caller can add an unknown property. It is internal so StartTests can
    /// reuse it.
    /// </summary>
    internal static byte[] Manifest(string latest, string minimum, string extra = "") => Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"latestVersion\":\"" + latest + "\",\"minSupportedVersion\":\"" + minimum + "\",\"publishedAt\":\"2026-11-09T00:00:00Z\",\"downloadUrl\":\"https://download.updates.example/latest\",\"releaseNotes\":\"说明\"" + extra + "}");

    /// <summary>
    /// The fetch always returns the given manifest with status 200. The clock is real UTC time, the
    /// open-url action does nothing and the current version is Program.
    /// </summary>
    static AppUpdateService Service(byte[] manifest) {
        var http = new AppUpdateHttp(new Answer((r, b) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(manifest) }));
        return new AppUpdateService(t => http.Fetch(t), () => DateTimeOffset.UtcNow, u => { }, Program);
    }

    [Fact]
    public async Task VersionCheckOpensTheGateAndARaisedMinimumBlocksRequests() {
        using (AppUpdateService current = Service(Manifest(Program.ToString(), Program.ToString()))) {
            await current.CheckAsync(CancellationToken.None);
            Assert.Equal(AppUpdateState.Current, current.State); Assert.True(current.Gate.Allowed);
        }
        // Raising the minor part and zeroing build and revision gives a version strictly above
        // Program, so the minimum alone forces a required update.
        string higher = new Version(Program.Major, Program.Minor + 1, 0, 0).ToString();
        using (AppUpdateService required = Service(Manifest(higher, higher))) {
            // The gate is attached before CheckAsync runs, so the later throw depends on the
            // session consulting the gate when a request is sent.
            var session = new SearchSession(); session.AttachVersionGate(required.Gate);
            await required.CheckAsync(CancellationToken.None);
            Assert.Equal(AppUpdateState.RequiredUpdate, required.State); Assert.StartsWith("必须更新后使用。", required.Status);
            var sent = new Answer((r, b) => Answer.Text(""));
            await Assert.ThrowsAsync<AppVersionException>(() => new HttpClient(session.GuardTransport(sent)).GetAsync("https://www.wfggw.cn/User/Login"));
            // An empty Requests list shows the guard threw before delegating to the inner handler.
            Assert.Empty(sent.Requests);
        }
    }

    [Fact]
    public void ManifestAndGateRules() {
        // This clock is later than the manifest's publishedAt, so the first parse succeeds.
        DateTimeOffset now = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);
        Assert.Equal(new Version(2, 32, 0, 0), AppUpdateManifest.Parse(Manifest("2.32.0.0", "2.31.0.0"), now).Latest);
        // Each must be rejected: a minimum above latest, an unknown property, two-part versions,
        // and a UTF-8 byte order mark before otherwise valid JSON.
        foreach (byte[] bad in new[] { Manifest("2.32.0.0", "2.33.0.0"), Manifest("2.32.0.0", "2.32.0.0", ",\"extra\":\"x\""), Manifest("2.32", "2.32"), Encoding.UTF8.GetBytes("\uFEFF").Concat(Manifest("2.32.0.0", "2.32.0.0")).ToArray() })
            Assert.Throws<FormatException>(() => AppUpdateManifest.Parse(bad, now));
        // A clock earlier than publishedAt also makes parsing fail, so a manifest dated ahead of
        // the clock is refused.
        Assert.Throws<FormatException>(() => AppUpdateManifest.Parse(Manifest("2.32.0.0", "2.32.0.0"), new DateTimeOffset(2026, 11, 7, 0, 0, 0, TimeSpan.Zero)));
        // The gate's lambda captures clock, so reassigning it below moves the gate's time without
        // waiting.
        DateTimeOffset clock = now; bool expired = false;
        using (var gate = new AppVersionGate(() => clock)) {
            gate.Expired += () => expired = true; gate.Set(true); Assert.True(gate.Allowed);
            // Fifteen minutes after Set(true) the gate is no longer allowed, Expired has fired,
            // and Demand throws.
            clock = now.AddMinutes(15); Assert.False(gate.Allowed); Assert.True(expired);
            Assert.Throws<AppVersionException>(() => gate.Demand());
        }
    }

    // 聊城钢管现货网 as SiteClient reads it: a form login, the account page with the user's listing, a per-user refresh.
    sealed class Wfggw {
        /// <summary>
        /// LoggedIn changes only on a login POST. Time is the listing timestamp, replaced on each
        /// refresh. Refreshes counts refresh calls whatever their body.
        /// </summary>
        internal bool LoggedIn; internal string Time = "2026-12-01 09:15:00"; internal int Refreshes;
        /// <summary>
        /// A correct form body gets a 302 to the account page, a wrong one gets the password form
        /// again, and any other path gets a login form.
        /// </summary>
        internal Answer Handler() => new Answer((r, body) => {
            string path = r.RequestUri.AbsolutePath;
            if (path == "/User/Login" && r.Method == HttpMethod.Post) { LoggedIn = body == "UserName=steel01&Password=pass01"; return LoggedIn ? Found("/User/D") : Answer.Text("<form action=\"/User/Login\"><input type=\"password\"></form>"); }
            // When logged in, the account page embeds a refresh script whose ajax data holds the
            // user value the client must post back. When logged out it is a bare form.
            if (path == "/User/D") return Answer.Text(LoggedIn ? "<a href=\"/User/LogOut\">退出</a><table><tr><td>无缝钢管</td><td>" + Time + "</td></tr></table><a href=\"javascript:;\" onclick=\"RefreshRes();\">一键刷新资源</a><script>function RefreshRes(){ $.ajax({url:'/User/RefreshUserRes',data:{User:'Tk9'},cache:false,type:'post'}); }</script>" : "<form></form>");
            // Only the body User=Tk9 gets code 0, but Refreshes and Time change either way.
            if (path == "/User/RefreshUserRes") { Refreshes++; Time = "2026-12-13 10:00:01"; return Answer.Text(body == "User=Tk9" ? "{\"code\":0}" : "{\"code\":1}"); }
            return Answer.Text("<form action=\"/User/Login\"></form>");
        });
    }
    /// <summary>
    /// A 302 whose Location header is relative to the request URI.
    /// </summary>
    static HttpResponseMessage Found(string location) { var m = new HttpResponseMessage(HttpStatusCode.Found); m.Headers.Location = new Uri(location, UriKind.Relative); return m; }

    [Fact]
    public async Task WfggwLoginRefreshAndLogout() {
        var site = new Wfggw();
        using (var session = new SearchSession("wfggw", "聊城钢管现货网")) {
            // A wrong password brings the form back, which LoginAsync reports as
            // InvalidOperationException, and the session stays logged out.
            await Assert.ThrowsAsync<InvalidOperationException>(() => session.LoginAsync(new SiteClient(site.Handler()), "steel01", "wrong", CancellationToken.None));
            Assert.False(session.IsLoggedIn);
            await session.LoginAsync(new SiteClient(site.Handler()), "steel01", "pass01", CancellationToken.None);
            Assert.True(session.IsLoggedIn);
            await session.Client.Refresh(CancellationToken.None, m => { });
            Assert.Equal(1, site.Refreshes);
            // Pumping until NextRefresh is set waits for the first pause to be scheduled. Stopping
            // is then awaited the same way before logout.
            Assert.True(session.StartAutoRefresh(31, 40)); Ui.Pump(() => session.NextRefresh != null);
            session.StopAutoRefresh(); Ui.Pump(() => !session.IsAutoRefreshing);
            await session.LogoutAsync(); Assert.False(session.IsLoggedIn);
        }
    }

    [Fact]
    public void EmptyFieldsAreRefusedByTheLoginPanel() => Ui.Run(() => {
        using (var form = new Form()) {
            var panel = new SessionLoginPanel(new SearchSession("wfggw", "聊城钢管现货网")); form.Controls.Add(panel); form.Show();
            Ui.Click(panel, "登录网站"); Application.DoEvents();
            Assert.Equal("登录失败，请输入账号和密码。", Ui.Find<Label>(panel, l => l.Name == "LoginFeedback").Text);
        }
    });

    // 我的钢管 as MysspClient reads it: companies per account, a token per chosen company, own listings and their update.
    sealed class Myssp {
        /// <summary>
        /// Chosen is the compId taken from the token request body and becomes part of the update
        /// path. Updated is reset to the current UTC+8 time on each update.
        /// </summary>
        internal string Chosen, Updated = "2026-12-01 09:15:00"; internal int Updates;
        internal Answer Handler() => new Answer((r, body) => {
            // The company-list and token paths answer without a header. Every other path needs a
            // Dobo-Auth header or gets code 401. Successes are wrapped with code 200 and a JSON
            // content type.
            string path = r.RequestUri.AbsolutePath, json;
            if (path == "/dobo-auth/logFront") json = "[{\"compId\":\"2001\",\"compName\":\"华达钢管厂\"},{\"compId\":\"2002\",\"compName\":\"华达销售部\"}]";
            else if (path == "/dobo-auth/token") { Chosen = System.Text.RegularExpressions.Regex.Match(body, "\"compId\":\"(\\d+)\"").Groups[1].Value; json = "{\"compId\":\"" + Chosen + "\",\"accessToken\":\"tok\"}"; }
            else if (!r.Headers.Contains("Dobo-Auth")) return Answer.Text("{\"code\":\"401\"}");
            else if (path == "/home/findPageIsComp") json = "{\"list\":[{\"updateAt\":\"" + Updated + "\"}]}";
            else if (path == "/upload/updateAllDate/" + Chosen) { Updates++; Updated = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss"); json = "true"; }
            else return Answer.Text("{\"code\":\"404\"}");
            return Answer.Text("{\"code\":\"200\",\"data\":" + json + "}", "application/json");
        });
    }

    [Fact]
    public async Task MysspLoginUsesTheChosenCompanyAndRefreshesItsListings() {
        var site = new Myssp();
        using (var session = new SearchSession("myssp", "我的钢管")) {
            // A chooser returning an id absent from the company list makes login fail before any
            // token request. A token request would have set Chosen, so Chosen staying null proves
            // none was sent.
            await Assert.ThrowsAsync<InvalidOperationException>(() => session.LoginAsync(new MysspClient(c => "9999", site.Handler()), "13900000002", "pass02", CancellationToken.None));
            Assert.Null(site.Chosen);
            // The id 2002 must travel in the token request and then in the update path.
            await session.LoginAsync(new MysspClient(c => "2002", site.Handler()), "13900000002", "pass02", CancellationToken.None);
            Assert.True(session.IsLoggedIn); Assert.Equal("2002", site.Chosen);
            await session.Client.Refresh(CancellationToken.None, m => { });
            Assert.Equal(1, site.Updates);
        }
    }

    [Fact]
    public async Task RefreshOutsideBeijingDaytimeIsNotSent() {
        // At 20:00 in UTC+8 both refresh endpoints throw from the handler, while the account-page
        // GET passes through, so exactly one request reaches sent.
        var sent = new Answer((r, b) => Answer.Text("{\"code\":0}"));
        var night = new HttpClient(new RefreshHoursHandler(sent, () => new DateTimeOffset(2026, 12, 13, 20, 0, 0, TimeSpan.FromHours(8))));
        await Assert.ThrowsAsync<RefreshHoursException>(() => night.PostAsync("https://www.wfggw.cn/User/RefreshUserRes", new StringContent("")));
        await Assert.ThrowsAsync<RefreshHoursException>(() => night.PostAsync("https://api.mysteelpipe.com/upload/updateAllDate/1", new StringContent("")));
        await night.GetAsync("https://www.wfggw.cn/User/D");
        Assert.Single(sent.Requests);
        // Midnight UTC is 08:00 in UTC+8, so the allowed window includes its own start.
        Assert.True(RefreshHours.IsAllowed(new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.Zero)));
        // 12:30 UTC is 20:30 in UTC+8, past the window, so the next allowed time is 08:00 the next
        // day. 23:00 UTC is already 07:00 the next day in UTC+8, so it becomes 08:00 that same
        // morning.
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 8, 0, 0, TimeSpan.FromHours(8)), RefreshHours.NextAllowed(new DateTimeOffset(2026, 12, 13, 12, 30, 0, TimeSpan.Zero)));
        Assert.Equal(new DateTimeOffset(2026, 12, 13, 8, 0, 0, TimeSpan.FromHours(8)), RefreshHours.NextAllowed(new DateTimeOffset(2026, 12, 12, 23, 0, 0, TimeSpan.Zero)));
    }

    [Fact]
    public void RandomIntervalStaysInRangeAndAvoidsThePreviousPause() {
        // A fixed seed keeps the 200 draws repeatable.
        var random = new Random(7);
        // Bounds of 31 and 32 minutes give 1860 to 1920 seconds, and the previous pause of 1900
        // never comes back.
        for (int i = 0; i < 200; i++) { int s = RandomRefreshInterval.PickSeconds(31, 32, 1900, random); Assert.InRange(s, 1860, 1920); Assert.NotEqual(1900, s); }
        // When the range collapses to the single value 1860, that value is returned even though it
        // equals the previous pause.
        Assert.Equal(1860, RandomRefreshInterval.PickSeconds(31, 31, 1860, random));
        // A lower bound of 30 is out of range, while a lower bound above the upper one is an
        // argument error.
        Assert.Throws<ArgumentOutOfRangeException>(() => RandomRefreshInterval.PickSeconds(30, 40, null, random));
        Assert.Throws<ArgumentException>(() => RandomRefreshInterval.PickSeconds(40, 35, null, random));
    }
}
