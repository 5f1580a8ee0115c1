/*
 * Shows the update service's status and manifest details on a docked page, with buttons to
 * recheck, open or copy the download address, and an optional exit button. The constructor builds
 * the controls and wires the button handlers. It then subscribes RefreshState to the service's
 * Changed event and refreshes once. RefreshState may be raised from worker threads, so it marshals
 * back to the UI thread, and Dispose unsubscribes so that later publishes cannot reach disposed
 * controls.
 */
using System;
using System.Threading;
using System.Windows.Forms;

internal sealed class AppUpdatePanel : UserControl
{
    private readonly AppUpdateService service;
    private readonly Label status = new Label { Name = "VersionGateStatus", Dock = DockStyle.Top,
        Height = 110 };
    private readonly TextBox notes = new TextBox { Name = "OnlineReleaseNotes", Multiline = true,
        ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
    internal AppUpdatePanel(AppUpdateService update, Action exit)
    {
        service = update; Name = "AppVersionGatePage"; Dock = DockStyle.Fill;
        Padding = new Padding(16);
        status.Text = service.Status;
        notes.Text = "可继续查看或复制已有本地记录；不删除数据、清除凭据或替你退出平台登录。";
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 100, WrapContents = true };
        var retry = new SteelButton { Name = "RetryVersionCheck", Text = "重新检查", AutoSize = true };
        var open = new SteelButton { Name = "OpenFixedDownload", Text = "打开固定下载页", AutoSize = true };
        var copy = new SteelButton { Text = "复制下载链接", AutoSize = true };
        actions.Controls.Add(retry); actions.Controls.Add(open); actions.Controls.Add(copy);
        // A null exit callback means no exit button is added.
        if (exit != null) {
            var closeButton = new SteelButton { Text = "退出", AutoSize = true };
            closeButton.Click += (_, unused) => exit();
            actions.Controls.Add(closeButton);
        }
        actions.Controls.Add(new Label { Text = "固定下载入口；请自行下载新版，不自动下载或安装。",
            AutoSize = true });
        retry.Click += async (_, unused) => {
            // In offline preview the retry button does nothing. Otherwise CheckAsync hands back
            // any check already running, so repeated clicks share one check instead of starting
            // parallel ones.
            if (!SteelTheme.OfflinePreview)
                await service.CheckAsync(CancellationToken.None);
        };
        open.Click += (_, unused) => {
            try { service.OpenDownload(); }
            catch { status.Text = "无法打开下载页，请复制链接后自行打开。"; }
        };
        copy.Click += (_, unused) => {
            try { Clipboard.SetText(AppUpdateService.DownloadUrl); }
            catch { status.Text = "复制失败，请重试。"; }
        };
        // Notes is added first so its Fill docking is laid out last and takes the space left after
        // status docks to the top and actions docks to the bottom.
        Controls.Add(notes); Controls.Add(status); Controls.Add(actions);
        service.Changed += RefreshState;
        // The refresh right after subscribing picks up any state the service published before this
        // panel existed.
        RefreshState();
        SteelTheme.Apply(this);
    }
    private void RefreshState()
    {
        // 检查可能在后台线程完成；UI 更新必须排队回界面线程，
        // 并且界面已释放时不得继续访问控件，否则关闭时会崩溃。
        if (IsDisposed) return;
        // BeginInvoke needs a window handle, so a handle is required before marshalling.
        if (IsHandleCreated && InvokeRequired) {
            try { BeginInvoke(new Action(RefreshState)); }
            catch (System.InvalidOperationException) { /* 正在关闭 */ }
            return;
        }
        // With no handle and no synchronization context there is nowhere to marshal, so the update
        // is dropped; OnHandleCreated repeats it once the handle exists.
        if (!IsHandleCreated && SynchronizationContext.Current == null) return;
        status.Text = service.Status;
        var manifest = service.Manifest;
        // The manifest is null after a failure, an expiry or before any successful check, and the
        // generic note is shown in those cases.
        notes.Text = manifest == null ? "可继续查看或复制已有本地记录；不会删除数据、清除凭据或替你退出平台登录。"
            : "服务器最新版本：" + manifest.Latest + "\r\n最低支持版本：" + manifest.Minimum +
              "\r\n发布时间：" + manifest.PublishedAt.ToString("u") + "\r\n" + manifest.Notes;
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Catches up on any change skipped while no handle existed.
        RefreshState();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) service.Changed -= RefreshState;
        base.Dispose(disposing);
    }
}
