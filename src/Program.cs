using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
    /// <summary>
    /// Scenes for --offline-preview. Each runs once after the window is shown. Indices follow the
    /// tab order built in MainWindow: 1 is the first login tab and 5 is 运行记录.
    /// </summary>
    internal static readonly Dictionary<string, Action<MainWindow>> Scenes = new Dictionary<string, Action<MainWindow>> {
        { "search", w => w.Search.PreparePreview(false) }, { "results", w => w.Search.PreparePreview(true) },
        { "categories", w => w.Search.PrepareCategoryPreview(false, false) }, { "category-review", w => w.Search.PrepareCategoryPreview(true, false) }, { "category-invalid", w => w.Search.PrepareCategoryPreview(false, true) },
        { "unsupported", w => { w.Search.PrepareCategoryPreview(false, false); w.Search.PrepareUnsupportedPreview(); } },
        { "progress", w => { w.Search.PreparePreview(true); w.Search.PrepareProgressPreview(); } }, { "import", w => w.Search.PrepareImportPreview() },
        { "all-stock", w => { w.Search.PreparePreview(true); w.Search.PrepareAllStockPreview(); } },
        { "plan", w => { w.Search.PreparePreview(true); w.Search.PrepareInquiryPlanPreview(); } },
        { "plan-expanded", w => { w.Search.PreparePreview(true); w.Search.PrepareInquiryPlanPreview(); w.Search.PrepareExpandedPlanPreview(); } },
        { "filtered", w => { w.Search.PreparePreview(true); w.Search.PrepareFilteredPreview(); } },
        { "supplier-fold", w => { w.Search.PreparePreview(true); w.Search.PrepareSupplierFoldPreview(); } },
        { "compact", w => w.Search.PrepareCompactStockPreview(false) }, { "compact-all", w => w.Search.PrepareCompactStockPreview(true) },
        { "weight", w => { w.Search.PreparePreview(true); ((Button)w.Search.Controls.Find("OpenWeightCalculator", true)[0]).PerformClick(); ((SteelWeightCalculator)w.Search.Controls.Find("SteelWeightCalculator", true)[0]).PreparePreview(); } },
        { "login", w => { w.Pages.SelectedIndex = 1; w.Logins[0].PreparePreview(); w.Logins[0].PreviewStatus(false); } },
        { "login-longest", w => { w.Pages.SelectedIndex = 1; w.Logins[0].PreparePreview(); w.Logins[0].PreviewStatus(true); } },
        { "records", w => { w.Pages.SelectedIndex = 5; w.Records.PreparePreview(); } },
    };
    [STAThread]
    internal static int Main(string[] args) {
        Action<MainWindow> scene = null;
        if (args.Length > 0 && args[0] == "--offline-preview") {
            // Exactly one known scene name must follow the flag. Anything else exits with code 2
            // before a window is created.
            if (args.Length != 2 || !Scenes.TryGetValue(args[1], out scene)) { Console.Error.WriteLine("未知预览场景。可用场景：" + string.Join(" ", Scenes.Keys)); return 2; }
            SteelTheme.OfflinePreview = true;
        }
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using (MainWindow window = new MainWindow(new AppUpdateService())) {
            if (scene != null) window.Shown += delegate { scene(window); };
            Application.Run(window);
        }
        return 0;
    }
}

internal sealed class MainWindow : Form {
    internal readonly AppUpdateService UpdateService;
    internal readonly SearchSession[] Sessions = { new SearchSession("wfggw", "聊城钢管现货网"), new SearchSession("myssp", "我的钢管"), new SearchSession("dqz", "大邱庄现货网") };
    internal readonly TabControl Pages = new TabControl { Name = "MainPages", Dock = DockStyle.Fill };
    internal readonly SessionLoginPanel[] Logins;
    internal readonly StockSearchPanel Search;
    internal readonly RunningRecordsPanel Records;
    internal readonly System.Windows.Forms.Timer VersionRecheck = new System.Windows.Forms.Timer { Interval = 5 * 60 * 1000 };
    internal MainWindow(AppUpdateService update) {
        UpdateService = update; Text = "钢管现货查询"; Size = new System.Drawing.Size(1280, 860); StartPosition = FormStartPosition.CenterScreen;
        foreach (SearchSession session in Sessions) session.AttachVersionGate(update.Gate);
        Sessions[2].EnablePublic(new DqzClient(Sessions[2].GuardTransport(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })));
        // Login panels exist only for the first two sessions, matching the two login tabs added
        // below.
        Search = new StockSearchPanel(Sessions); Logins = Sessions.Take(2).Select(s => new SessionLoginPanel(s)).ToArray();
        var contact = new AuthorContactPanel(update);
        AddPage("货源查询", Search);
        for (int i = 0; i < 2; i++) { AddPage(Sessions[i].Title, Logins[i]); Pages.TabPages[Pages.TabCount - 1].Controls.Add(new AccountAdSlots()); }
        AddPage("大邱庄现货网", new PublicPlatformPanel(() => Pages.SelectedIndex = 0));
        // Index 8 is the 联系我 tab in the order pages are added below, so inserting a tab before it
        // changes this jump.
        AddPage("联系我添加平台", new PendingPlatformPanel(() => { Pages.SelectedIndex = 8; contact.ShowContact(); }));
        AddPage("运行记录", Records = new RunningRecordsPanel(Sessions)); AddPage("项目商城", new SteelMallPanel()); AddPage("使用指南", new SteelHelpPanel());
        AddPage("联系我", contact); AddPage("版本验证", new AppUpdatePanel(update, Close));
        Controls.Add(Pages);
        update.Changed += VersionChanged; update.Gate.Blocked += Search.CancelForVersionGate;
        VersionRecheck.Tick += delegate { update.CheckAsync(CancellationToken.None); };
        // Preview runs make no version check and never start the five-minute recheck timer.
        Shown += delegate { if (!SteelTheme.OfflinePreview) { update.CheckAsync(CancellationToken.None); VersionRecheck.Start(); } };
        FormClosing += (_, e) => {
            // Only a user-initiated close asks. OK closes, Retry minimizes and keeps running, and
            // any other answer cancels the close.
            if (e.CloseReason != CloseReason.UserClosing || SteelPreferences.HideExitNotice()) return;
            using (ExitNotice notice = new ExitNotice()) {
                DialogResult answer = notice.ShowDialog(this);
                if (answer == DialogResult.OK) return;
                e.Cancel = true; if (answer == DialogResult.Retry) WindowState = FormWindowState.Minimized;
            }
        };
    }
    void AddPage(string title, Control page) { Pages.TabPages.Add(new TabPage(title) { Controls = { page } }); }
    /// <summary>
    /// Work is posted through BeginInvoke. An InvalidOperationException from a handle that is going
    /// away is ignored.
    /// </summary>
    void VersionChanged() {
        if (!IsHandleCreated || IsDisposed) return;
        try { BeginInvoke(new Action(() => { foreach (SessionLoginPanel login in Logins) login.RefreshVersionState(); Search.RefreshVersionState(); })); } catch (InvalidOperationException) { }
    }
    protected override void Dispose(bool disposing) {
        // Handlers are detached before base disposal. Sessions[2] and the update service are
        // disposed only after the controls are torn down.
        if (disposing) { VersionRecheck.Dispose(); UpdateService.Changed -= VersionChanged; UpdateService.Gate.Blocked -= Search.CancelForVersionGate; }
        base.Dispose(disposing);
        if (disposing) { Sessions[2].Dispose(); UpdateService.Dispose(); }
    }
}
