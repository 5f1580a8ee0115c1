/*
 * Runs the main window on the UI thread against update services fed canned manifests. It checks
 * the tab captions, that every session shares the service's gate, and that a periodic recheck
 * blocks the sessions once the minimum rises. It also checks that closing goes through an exit
 * dialog whose buttons decide whether the window stays open.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class StartTests {
    [Fact]
    public void MainWindowHoldsEveryPageAndJoinsSessionsToTheGate() => Ui.Run(() => {
        var update = new AppUpdateService(token => Task.FromResult(SiteTests.Manifest("2.32.0.0", "2.32.0.0")), () => DateTimeOffset.UtcNow, url => { }, new Version(2, 32, 0, 0));
        using (var window = new MainWindow(update)) {
            // Messages are pumped until the startup check reports Current, and only then is the
            // search page checked for the blocked message.
            window.Show(); Ui.Pump(() => update.State == AppUpdateState.Current); Application.DoEvents();
            Assert.DoesNotContain(Ui.All(window.Search).OfType<Label>(), l => l.Text.Contains(AppVersionGate.BlockedMessage));
            Assert.Equal(new[] { "货源查询", "聊城钢管现货网", "我的钢管", "大邱庄现货网", "联系我添加平台", "运行记录", "项目商城", "使用指南", "联系我", "版本验证" }, window.Pages.TabPages.Cast<TabPage>().Select(p => p.Text));
            Assert.All(window.Sessions, s => Assert.Same(update.Gate, s.NetworkGate));
            Assert.True(window.Sessions[2].Client is DqzClient);
        }
    });

    [Fact]
    public void VersionIsCheckedAgainInsideTheVerificationAndARaisedMinimumStillBlocks() => Ui.Run(() => {
        DateTimeOffset now = DateTimeOffset.UtcNow; string minimum = "2.32.0.0"; int fetched = 0;
        var update = new AppUpdateService(token => { fetched++; return Task.FromResult(SiteTests.Manifest(minimum, minimum)); }, () => now, url => { }, new Version(2, 32, 0, 0));
        using (var window = new MainWindow(update)) {
            // The recheck must run more often than the gate's fifteen-minute lifetime. The test
            // shortens it to 100 ms.
            Assert.True(window.VersionRecheck.Interval < 15 * 60 * 1000); window.VersionRecheck.Interval = 100; window.Show();
            // Each round waits for a further fetch and then moves the clock ten minutes. Thirty
            // minutes pass in all, so the gates stay open only because each recheck renews them.
            for (int i = 1; i <= 3; i++) { Ui.Pump(() => fetched > i && update.State == AppUpdateState.Current); now = now.AddMinutes(10); }
            Assert.All(window.Sessions, s => Assert.True(s.VersionAllowed));
            // Raising the minimum inside the captured closure makes the next recheck report
            // RequiredUpdate and close every session's gate.
            minimum = "2.33.0.0"; Ui.Pump(() => update.State == AppUpdateState.RequiredUpdate);
            Assert.All(window.Sessions, s => Assert.False(s.VersionAllowed));
        }
    });

    [Fact]
    public void ClosingAsksFirstAndHonoursEachAnswer() => Ui.Run(() => {
        // An empty manifest suffices here because only the exit dialog is under test.
        using (var window = new MainWindow(new AppUpdateService(token => Task.FromResult(new byte[0]), () => DateTimeOffset.UtcNow, url => { }, new Version(1, 0)))) {
            window.Show();
            Assert.True(CloseAnswering(window, "ExitCancel"));
            Assert.True(CloseAnswering(window, "ExitMinimize"));
            Assert.False(CloseAnswering(window, "ExitConfirm"));
        }
    });
    /// <summary>
    /// Arms a 100 ms timer before Close so it can press the named button once the ExitNotice is
    /// visible. Returns true when the window is still shown and not disposed, as expected after
    /// cancel or minimize but not after confirm.
    /// </summary>
    static bool CloseAnswering(Form window, string button) {
        using (var timer = new Timer { Interval = 100 }) {
            timer.Tick += delegate { ExitNotice notice = Application.OpenForms.OfType<ExitNotice>().FirstOrDefault(); if (notice != null && notice.Visible) { timer.Stop(); ((Button)notice.Controls.Find(button, true)[0]).PerformClick(); } };
            timer.Start(); window.Close(); Application.DoEvents();
            return window.Visible && !window.IsDisposed;
        }
    }
}
