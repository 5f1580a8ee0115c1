/*
 * Builds the application's side panels and its exit dialog in code, and keeps one exit-notice
 * preference on disk. SteelPreferences reads and writes a single-line text file under the user's
 * local application data folder. ExitNotice reports the user's choice only through DialogResult.
 * AuthorContactPanel shows version, update, feedback and contact tabs, and switches to live update
 * checking only when an AppUpdateService is passed in. SteelMallPanel and SteelHelpPanel show
 * fixed content: category tabs and a manual loaded from an embedded resource, and every
 * constructor calls SteelTheme.Apply after its children are added.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;

internal static class SteelPreferences {
    /// <summary>
    /// Recomputed on every access; nothing is cached.
    /// </summary>
    private static string PathName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SteelStockSearch", "preferences.txt"); } }
    /// <summary>
    /// True only when the trimmed content is exactly hide-exit-notice=1; a missing file, any other
    /// content (such as =0 or extra lines) or any read error gives false.
    /// </summary>
    internal static bool HideExitNotice() { try { return File.Exists(PathName) && File.ReadAllText(PathName, Encoding.UTF8).Trim() == "hide-exit-notice=1"; } catch { return false; } }
    /// <summary>
    /// The text goes to a .tmp sibling first and is then swapped in with File.Replace (no backup),
    /// or with File.Move when no file exists yet, so preferences.txt is never half-written; finally
    /// removes a leftover .tmp. Write errors reach the caller.
    /// </summary>
    internal static void SaveExitNotice(bool hide) { var path = PathName; Directory.CreateDirectory(Path.GetDirectoryName(path)); var temp = path + ".tmp"; try { File.WriteAllText(temp, "hide-exit-notice=" + (hide ? "1" : "0"), Encoding.UTF8); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); } }
}

internal sealed class ExitNotice : Form {
    internal ExitNotice() {
        Text = "离开前的小提醒"; Size = new Size(600, 315); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; Font = new Font("Microsoft YaHei UI", 9.5f);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        panel.Controls.Add(new Label { Name = "ExitWarning", Text = "退出将丢失未保存内容，并停止定时刷新", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
        panel.Controls.Add(new Label { Name = "ExitDataNotice", Text = "本次查询结果、计算记录及未提交内容不会在退出后保留。\n已保存的对比记录不受影响；需要留存的内容请先自行复制。\n选择最小化可继续运行，仍需电脑开机、联网且不休眠。", AutoSize = true, Margin = new Padding(3, 12, 3, 3) });
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(3, 20, 3, 3) };
        SteelButton minimize = new SteelButton { Name = "ExitMinimize", Text = "最小化", Tag = "primary", AutoSize = true, DialogResult = DialogResult.Retry }, confirm = new SteelButton { Name = "ExitConfirm", Text = "直接退出", AutoSize = true, DialogResult = DialogResult.OK }, cancel = new SteelButton { Name = "ExitCancel", Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(minimize); buttons.Controls.Add(cancel); buttons.Controls.Add(confirm); panel.Controls.Add(buttons); Controls.Add(panel);
        // The buttons only set DialogResult: Retry for minimize, OK for exit, Cancel for cancel.
        // Enter picks minimize and Escape picks cancel, so neither key alone returns OK.
        AcceptButton = minimize; CancelButton = cancel; SteelTheme.Apply(this);
    }
}

internal sealed class AuthorContactPanel : UserControl {
    internal const string LocalHistory = "";
    /// <summary>
    /// The indexes follow the order in which the constructor adds the pages (0 is 更新记录, 2 is 联系我),
    /// so reordering the pages breaks both methods. The lookup by Name works because the TabControl
    /// is a direct child of this panel.
    /// </summary>
    internal void ShowContact() { ((TabControl)Controls["ContactSections"]).SelectedIndex = 2; }
    internal void ShowUpdates() { ((TabControl)Controls["ContactSections"]).SelectedIndex = 0; }
    /// <summary>
    /// Without a service, the check button never sends a request.
    /// </summary>
    internal AuthorContactPanel() : this(null) { }
    internal AuthorContactPanel(AppUpdateService update) { Dock = DockStyle.Fill; Padding = new Padding(24); BackColor = Color.White; Font = new Font("Microsoft YaHei UI", 9.5f);
        var version = new Label { Name = "CurrentVersion", Text = "当前版本：" + Assembly.GetExecutingAssembly().GetName().Version + "  ·  本地发布日期：2026-11-09", Dock=DockStyle.Top, Height=36, Font=new Font(Font,FontStyle.Bold) };
        var notice = new Label { Name = "ServiceReminder", Text = "服务暂未接入，上线前需配置。未配置更新服务 / 留言服务；当前仅提供本地记录与联系信息。", Dock=DockStyle.Top, Height=44, ForeColor=SteelTheme.Muted };
        var sections=new TabControl{Name="ContactSections",Dock=DockStyle.Fill}; TabPage updatesTab=new TabPage("更新记录"){Padding=new Padding(16)},feedbackTab=new TabPage("意见建议"){Padding=new Padding(16)},contactTab=new TabPage("联系我"){Padding=new Padding(16)}; sections.TabPages.AddRange(new[]{updatesTab,feedbackTab,contactTab});
        var local=new Label{Name="LocalReleaseHistory",Dock=DockStyle.Fill,Text="暂无更新说明",TextAlign=ContentAlignment.MiddleCenter,ForeColor=SteelTheme.Muted}; var checkStatus=new Label{Name="UpdateServiceStatus",Text="未配置更新服务：无法检查最新版本。本地版本不代表服务器最新版本。",Dock=DockStyle.Bottom,Height=48};
        var check=new SteelButton{Name="CheckLatest",Text="检查最新版本（未配置）",Dock=DockStyle.Bottom,Height=40}; check.Click+=async delegate {
            // Without a service, or in offline preview, only the status text changes. Otherwise
            // the check is awaited, and the IsDisposed test stops the continuation from writing to
            // a panel that was closed during the check.
            if(update==null || SteelTheme.OfflinePreview) checkStatus.Text="无法检查最新版本：离线预览或未绑定检查服务；未发送网络请求。";
            else { await update.CheckAsync(CancellationToken.None); if(!IsDisposed) checkStatus.Text=update.Status; } };
        updatesTab.Controls.Add(local);updatesTab.Controls.Add(checkStatus);updatesTab.Controls.Add(check);
        // A supplied service hides the placeholder label, adds an AppUpdatePanel and replaces the
        // notice text.
        if(update!=null){local.Visible=false;check.Text="检查最新版本";checkStatus.Text=update.Status;updatesTab.Controls.Add(new AppUpdatePanel(update,null));notice.Text="版本未通过验证时暂不能登录现货网或查询货源；已有本地记录仍可查看、复制。留言服务暂未接入，上线前需配置。";}
        var prompt = new Label { Text = "接入后也仅在你主动提交时发送留言，由服务器通过邮件通知作者。\n不收集平台密码、Cookie，不自动附加文件。请勿填写敏感资料。\n当前文字仅暂存在本页内存中，关闭软件后不保留。",Dock=DockStyle.Top,Height=84 };
        var feedback = new TextBox { Name = "FeedbackMessage", AccessibleName = "意见建议留言", Multiline = true, AcceptsReturn = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, MaxLength = 4000 };
        // The click only updates the status label; the typed text stays in the box.
        var feedbackStatus=new Label{Name="FeedbackServiceStatus",Text="未配置留言服务：当前无法发送，请勿将输入视为已提交。",Dock=DockStyle.Bottom,Height=48};var send=new SteelButton{Name="SendFeedback",Text="发送留言（未配置，无法发送）",Dock=DockStyle.Bottom,Height=40}; send.Click+=delegate { feedbackStatus.Text="未配置留言服务，无法发送；未提交、未发送邮件，输入文字仍保留在本页。"; };
        feedbackTab.Controls.Add(feedback); feedbackTab.Controls.Add(prompt); feedbackTab.Controls.Add(feedbackStatus); feedbackTab.Controls.Add(send);
        var picture=new PictureBox{Name="AuthorQr",Size=new Size(190,190),SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.White,AccessibleName="作者微信二维码（完整原图，等比显示）"};
        // Image.FromStream needs its stream open for the image's whole lifetime, so the image is
        // copied into a new Bitmap before the stream closes. Without the resource, a placeholder
        // label is shown inside the empty picture box.
        using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("AuthorWechat")){ if(s!=null){ using(var original=Image.FromStream(s)) picture.Image=new Bitmap(original);}else picture.Controls.Add(new Label{Text="微信二维码待补充",AutoSize=true});}
        FlowLayoutPanel contact=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.White};contact.Controls.Add(new Label{Text="微信扫码联系我，欢迎交流使用体验。",AutoSize=true,Margin=new Padding(0,0,0,12)});contact.Controls.Add(picture);contact.Controls.Add(new Label{Text="二维码为完整原图等比缩小；无法识别时可在较高显示缩放下查看。",AutoSize=true,Margin=new Padding(0,12,0,0)});
        var usageNotice=new Label{Name="AuthorUsageNotice",Text="本软件仅供参考与学习，不得用于商业买卖",Dock=DockStyle.Bottom,Height=44,ForeColor=SteelTheme.Accent,TextAlign=ContentAlignment.MiddleLeft};contactTab.Controls.Add(contact); contactTab.Controls.Add(usageNotice);
        var signature=new Label{Name="AuthorSignature",Text="©2026 bravinex · 作者：bravinex",Dock=DockStyle.Bottom,Height=30,TextAlign=ContentAlignment.MiddleRight,ForeColor=SteelTheme.Muted};
        // Docked controls lay out from the last added to the first: version takes the very top,
        // notice sits below it, signature takes the bottom, and sections, added first, fills what
        // remains.
        Controls.Add(sections); Controls.Add(notice); Controls.Add(version);Controls.Add(signature);
        SteelTheme.Apply(this); Disposed+=delegate{ if(picture.Image!=null) picture.Image.Dispose(); };
    }
}

internal sealed class SteelMallPanel : UserControl {
    internal static readonly string[] Categories = { "直播项目", "短视频项目", "电销项目", "智能办公项目", "软件制作项目", "硬件自动化项目" };
    internal SteelMallPanel() {
        Dock = DockStyle.Fill; Padding = new Padding(16); BackColor = Color.White;
        var tabs = new TabControl { Name = "MallCategories", Dock = DockStyle.Fill, Multiline = true };
        // Tabs follow the array order; Multiline wraps the six captions onto several rows.
        foreach (var category in Categories) tabs.TabPages.Add(new TabPage(category){Padding=new Padding(16)});
        Controls.Add(tabs); SteelTheme.Apply(this);
    }
}

internal sealed class SteelHelpPanel : UserControl {
    /// <summary>
    /// Fixed 78-pixel header with a 34-high title at the top and a 34-high subtitle at the bottom,
    /// leaving a 10-pixel gap.
    /// </summary>
    static Control HeadingBlock(string title, string subtitle) {
        var block=new Panel{Dock=DockStyle.Top,Height=78};
        block.Controls.Add(new Label{Text=title,Dock=DockStyle.Top,Height=34,Font=new Font("Microsoft YaHei UI",15,FontStyle.Bold)});
        block.Controls.Add(new Label{Text=subtitle,Dock=DockStyle.Bottom,Height=34,ForeColor=SteelTheme.Muted});
        return block;
    }
    internal SteelHelpPanel() {
        Dock=DockStyle.Fill; Padding=new Padding(24); BackColor=Color.White;
        // If the resource is missing, the constructor throws, so the panel cannot be created.
        var text=new RichTextBox{Dock=DockStyle.Fill,ReadOnly=true,BorderStyle=BorderStyle.None,BackColor=Color.White,Font=new Font("Microsoft YaHei UI",10),DetectUrls=false,ScrollBars=RichTextBoxScrollBars.Vertical}; using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("SteelSearchManual")){ if(stream==null) throw new InvalidOperationException("使用说明资源未打包，请重新下载完整程序。"); using(var reader=new StreamReader(stream,Encoding.UTF8)) text.Text=reader.ReadToEnd();}
        FlowLayoutPanel hint=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=50,FlowDirection=FlowDirection.LeftToRight,WrapContents=false}; hint.Controls.Add(new Label{Text="关闭时始终提醒：可选择最小化、取消或直接退出。",AutoSize=true,Margin=new Padding(3,12,3,3),ForeColor=SteelTheme.Muted});
        // The Fill control goes in first so that hint and heading dock before it and the text
        // takes the rest.
        Controls.Add(text);Controls.Add(hint);
        var heading=HeadingBlock("使用指南","从连接账号到货源询价，按需查阅操作说明与覆盖边界。");Controls.Add(heading);
        if(SteelTheme.OfflinePreview){
            // Converting to LF first and then back to CRLF gives uniform CRLF without doubling
            // existing ones: a\r\nb\nc becomes a\nb\nc, then a\r\nb\r\nc.
            var clean=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,ScrollBars=ScrollBars.Vertical,Text=text.Text.Replace("\r\n","\n").Replace("\n","\r\n"),Font=text.Font};
            // BringToFront makes the replacement dock last, so it fills only the space between
            // heading and hint; if it docked first, it would cover them.
            Controls.Remove(text); text.Dispose(); Controls.Add(clean); clean.BringToFront();
        }
        SteelTheme.Apply(this);
    }
}
