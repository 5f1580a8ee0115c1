/*
 * Shows a modal dialog with share text, a fixed download link, the status of real downloads and an
 * in-memory demo counter, all taken from a SoftwareShareModel. The copy buttons pass a clipboard
 * writer to the model and display the status string the model returns. The simulate and reset
 * buttons change the model's demo count and then call RefreshDemo to redraw the two demo labels.
 * The demo count is reset again when the form closes and when it is disposed.
 */
using System;
using System.Drawing;
using System.Security;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>Fixed software-sharing dialog.</summary>
internal sealed class SoftwareShareDialog : Form
{
    private readonly SoftwareShareModel model;
    private readonly Label demo;
    private readonly Label progressText;
    private readonly Label campaign;
    private readonly Label status;

    /// <summary>
    /// The default path writes through Clipboard.SetText. The second constructor lets a caller pass
    /// in a model and a clipboard writer of its own.
    /// </summary>
    internal SoftwareShareDialog() : this(new SoftwareShareModel(), value => Clipboard.SetText(value)) { }

    internal SoftwareShareDialog(SoftwareShareModel state, Action<string> writeClipboard)
    {
        // Only state is checked; a null writeClipboard is stored in the handlers unchanged.
        if (state == null) { throw new ArgumentNullException("state"); }
        model = state;
        Text = "软件分享 · 固定下载入口"; Font = new Font("Microsoft YaHei UI", 9.5f); AutoScaleMode = AutoScaleMode.Font;
        Size = new Size(720, 700); MinimumSize = new Size(640, 690); StartPosition = FormStartPosition.CenterParent; MaximizeBox = MinimizeBox = false;
        TableLayoutPanel body = new TableLayoutPanel { Name = "ShareDialogBody", Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 13, Margin = Padding.Empty };
        // Twelve absolute heights cover rows 0–11, adding up to 484 pixels. The final percent row
        // is row 12, which matches RowCount = 13 and soaks up any spare height.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); foreach (int h in new[] { 34, 52, 40, 46, 42, 32, 32, 32, 32, 46, 56, 40 }) { body.RowStyles.Add(new RowStyle(SizeType.Absolute, h)); } body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        body.Controls.Add(new Label { Name = "ShareSlogan", Text = SoftwareShareModel.ShareText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold) }, 0, 0);
        // A read-only, borderless TextBox lets the user select and copy the link by hand, which a
        // Label would not allow.
        body.Controls.Add(new TextBox { Name = "ShareLinkState", Text = model.LinkDisplay, Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.None, BorderStyle = BorderStyle.None, AccessibleName = "固定下载入口（可全选复制）" }, 0, 1);
        FlowLayoutPanel links = Buttons(); SteelButton copyLink = new SteelButton { Name = "CopyShareLink", Text = "复制分享链接", Width = 160, Height = 38, Margin = Padding.Empty, Tag = "primary" }; SteelButton copyText = new SteelButton { Name = "CopyShareText", Text = "复制文案", Width = 130, Height = 38, Margin = new Padding(8, 0, 0, 0) }; links.Controls.Add(copyLink); links.Controls.Add(copyText); body.Controls.Add(links, 0, 2);
        // status has to exist before the copy handlers below, which assign to it.
        status = new Label { Name = "ShareCopyStatus", Text = "固定下载入口；推荐统计及权益未接入。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        // Each click replaces the status text with whatever message the model's copy method
        // returns.
        copyLink.Click += delegate { status.Text = model.CopyLink(writeClipboard); }; copyText.Click += delegate { status.Text = model.CopyText(writeClipboard); }; body.Controls.Add(status, 0, 3);
        body.Controls.Add(new Label { Name = "RealReferralCount", Text = model.RealDownloads, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 4);
        body.Controls.Add(new Label { Name = "DemoIsolationNotice", Text = SoftwareShareModel.DemoNotice, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = SteelTheme.Accent, Font = new Font(Font, FontStyle.Bold) }, 0, 5);
        demo = new Label { Name = "DemoDownloadCount", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; body.Controls.Add(demo, 0, 6);
        campaign = new Label { Name = "ShareCampaignText", Text = SoftwareShareModel.CampaignText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; body.Controls.Add(campaign, 0, 7);
        progressText = new Label { Name = "DemoThresholdStatus", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; body.Controls.Add(progressText, 0, 8);
        FlowLayoutPanel tools = Buttons(); SteelButton simulate = new SteelButton { Name = "SimulateShareDownload", Text = "模拟 +1", Width = 130, Height = 38, Margin = Padding.Empty }; SteelButton reset = new SteelButton { Name = "ResetShareDemo", Text = "重置演示", Width = 130, Height = 38, Margin = new Padding(8, 0, 0, 0) }; tools.Controls.Add(simulate); tools.Controls.Add(reset); body.Controls.Add(tools, 0, 9);
        // RefreshDemo runs after each change to the model so that the label matches DemoDownloads.
        simulate.Click += delegate { model.SimulateDownload(); RefreshDemo(); }; reset.Click += delegate { model.ResetDemo(); RefreshDemo(); };
        body.Controls.Add(new Label { Name = "ShareEntitlementBoundary", Text = "规则待配置；真实推荐及广告位权益均待人工核验。\r\n下载不等于去重安装；演示仅内存，关闭即清空，不发放任何权益。", Dock = DockStyle.Fill }, 0, 10);
        // CancelButton lets Esc close the dialog with DialogResult.Cancel. The theme is applied
        // after every control is added, and RefreshDemo then fills the demo labels for the first
        // time.
        SteelButton close = new SteelButton { Name = "CloseSoftwareShare", Text = "关闭", Dock = DockStyle.Right, Width = 110, Margin = Padding.Empty, DialogResult = DialogResult.Cancel }; body.Controls.Add(close, 0, 11); Controls.Add(body); CancelButton = close; SteelTheme.Apply(this); RefreshDemo();
        // ResetDemo runs here and again in Dispose, so it is called at least twice on a normal
        // close and has to tolerate repeated calls. Because the model can come from the caller,
        // this clears the caller's demo count as well.
        FormClosed += delegate { model.ResetDemo(); };
    }

    private static FlowLayoutPanel Buttons() { return new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty }; }
    /// <summary>
    /// Only the count changes; the progress text is the same fixed string every time.
    /// </summary>
    private void RefreshDemo() { demo.Text = "演示推荐下载次数：" + model.DemoDownloads + "（非真实数据）"; progressText.Text = "权益进度：待核验 / 规则待配置（无正式门槛）"; }
    protected override void Dispose(bool disposing) { if (disposing) { model.ResetDemo(); } base.Dispose(disposing); }
}
