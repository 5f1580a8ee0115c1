/*
 * A WinForms panel that signs one site session in and out, saves or clears stored credentials, and
 * starts or stops timed automatic updates through a shared SearchSession. The constructor builds
 * two side-by-side cards and wires button clicks to session calls. Session Changed and Message
 * events flow through CaptureFeedback or SetFeedback into a lock-guarded feedback string, then
 * through Ui onto the UI thread, where UpdateState recomputes every enabled flag and the status
 * text. Saved credentials are read once, only after the owning form is visible. Dispose sets the
 * closing flag first, and every callback checks it before touching controls or the journal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SessionLoginPanel : UserControl
{
    readonly SearchSession session;
    readonly TextBox account = new TextBox { Width = 280, Anchor = AnchorStyles.Left | AnchorStyles.Right };
    readonly TextBox password = new TextBox { Width = 280, Anchor = AnchorStyles.Left | AnchorStyles.Right, UseSystemPasswordChar = true };
    readonly CheckBox remember = new CheckBox { Text = "在本机记住登录信息", AutoSize = true };
    readonly Button clear = new SteelButton { Text = "清除保存信息", AutoSize = true };
    readonly Button login = new SteelButton { Text = "登录网站", Tag = "primary", AutoSize = true };
    readonly Button logout = new SteelButton { Text = "退出登录", AutoSize = true };
    readonly Button start = new SteelButton { Text = "开始更新", AutoSize = true };
    readonly Button stop = new SteelButton { Text = "暂停更新", AutoSize = true };
    /// <summary>
    /// Both spinners share the 31 to 1440 minute range. The start handler passes their values as
    /// the interval bounds, and an exception from it produces a hint that the minimum must not
    /// exceed the maximum.
    /// </summary>
    readonly NumericUpDown minimum = new NumericUpDown { Minimum = 31, Maximum = 1440, Value = 31, Width = 80 };
    readonly NumericUpDown maximum = new NumericUpDown { Minimum = 31, Maximum = 1440, Value = 40, Width = 80 };
    readonly Label status = new Label { AutoSize = true };
    readonly Label loginFeedback = new Label { Name = "LoginFeedback", AccessibleName = "登录结果", AutoSize = true, Padding = new Padding(6, 3, 6, 3) };
    /// <summary>
    /// Guards feedback and the two observed flags, because CaptureFeedback can run on whatever
    /// thread raises session events.
    /// </summary>
    readonly object feedbackSync = new object();
    string feedback = "未登录，请输入账号和密码。";
    /// <summary>
    /// These hold IsLoggingIn and IsLoggedIn as seen at the previous Changed event, so the next
    /// event can tell a failed attempt from a dropped session.
    /// </summary>
    bool observedLogin, observedLoggedIn;
    /// <summary>
    /// The token is cancelled in Dispose to abort an in-flight LoginAsync. busy is true while Login
    /// or Logout awaits. initialized becomes true after the first attempt to read saved
    /// credentials.
    /// </summary>
    readonly CancellationTokenSource closingToken = new CancellationTokenSource();
    bool closing, busy, initialized;

    internal SessionLoginPanel(SearchSession session)
    {
        if (session == null) throw new ArgumentNullException("session");
        // The client type is later chosen by Key: "myssp" gets MysspClient and the other accepted
        // key gets SiteClient.
        if (session.Key != "wfggw" && session.Key != "myssp") throw new ArgumentException("未知站点。", "session");
        this.session = session; Dock = DockStyle.Fill; AutoScaleMode = AutoScaleMode.Font; BackColor = SteelTheme.Surface;
        account.AccessibleName = "网站账号"; password.AccessibleName = "网站密码";
        Font = new Font("Microsoft YaHei UI", 9.5f);
        status.ForeColor = SteelTheme.Accent; status.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
        loginFeedback.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);

        // Each group sits in a rounded card.
        TableLayoutPanel root = new TableLayoutPanel {Dock = DockStyle.Fill, Padding = new Padding(8), Margin = Padding.Empty, ColumnCount = 2, RowCount = 1};
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        TableLayoutPanel loginBody, update; Panel connection = CreateCard("账号与连接", out loginBody), scheduleCard = CreateCard("自动更新", out update);
        connection.Name = "AccountCard"; scheduleCard.Name = "UpdateCard";
        connection.Margin = new Padding(0, 0, 4, 0); scheduleCard.Margin = new Padding(4, 0, 0, 0);
        AddCardRow(loginBody, InputRow("账号", account)); AddCardRow(loginBody, InputRow("密码", password)); AddCardRow(loginBody, remember);
        FlowLayoutPanel actions = ButtonRow(); actions.Controls.Add(login); actions.Controls.Add(logout); actions.Controls.Add(clear); AddCardRow(loginBody, actions);
        AddCardRow(loginBody, loginFeedback); // below action buttons
        FlowLayoutPanel intervals = ButtonRow(); intervals.Controls.Add(new Label { Text = "间隔（分钟）", AutoSize = true, Margin = new Padding(0, 4, 6, 0) }); intervals.Controls.Add(minimum); intervals.Controls.Add(new Label { Text = "至", AutoSize = true, Margin = new Padding(8, 6, 8, 0) }); intervals.Controls.Add(maximum); AddCardRow(update, intervals);
        FlowLayoutPanel runButtons = ButtonRow(); runButtons.Controls.Add(start); runButtons.Controls.Add(stop); AddCardRow(update, runButtons);
        Label jitterNote = CopyLabel("北京时间08:00–20:00；首次先等待。\n夜间顺延次日08:00，休眠不补发。");
        jitterNote.Name = "ScheduleNote";
        AddCardRow(update, jitterNote); AddCardRow(update, status); root.Controls.Add(connection, 0, 0); root.Controls.Add(scheduleCard, 1, 0); Controls.Add(root);
        // Both subscriptions are removed in Dispose before the session is disposed.
        session.Changed += SessionChanged; session.Message += SessionMessage;
        // Login and Logout return at once when busy or closing, so repeated clicks never start a
        // second request.
        login.Click += async delegate { await Login(); };
        logout.Click += async delegate { await Logout(); };
        // A false result means a task is running or stopping. Any exception gets one combined hint
        // about login state and interval range.
        start.Click += delegate { try { if (!session.StartAutoRefresh((int)minimum.Value, (int)maximum.Value)) AddLog("已有自动任务或正在停止，请等待结束。"); } catch { AddLog("无法开始：请确认已登录，且间隔为 31 至 1440 分钟、最小值不大于最大值。"); } };
        stop.Click += delegate { session.StopAutoRefresh(); };
        // The fields are reset only when deletion is confirmed, so a failed delete leaves the
        // checkbox showing that data may still be stored.
        clear.Click += delegate { if (ClearSaved()) { remember.Checked = false; password.Clear(); } };
        // Unchecking deletes the saved file at once, but only after the initial load, so a toggle
        // before the file has been read never deletes it.
        remember.CheckedChanged += delegate { if (initialized && !remember.Checked) ClearSaved(); };
        // Both events call the loader because the panel may be created hidden. The loader ignores
        // calls until the form is visible and then runs only once.
        Load += delegate { LoadSavedOnce(); }; VisibleChanged += delegate { LoadSavedOnce(); };
        UpdateState();
        SteelTheme.Apply(this);
    }

    // Preview remains recreatable while offline; saved credentials are discovered when
    // the panel is actually shown in a live process.
    internal void PreparePreview()
    {
        if (!SteelTheme.OfflinePreview) throw new InvalidOperationException("仅离线预览。");
        account.Text = ""; password.Text = "";
    }

    /// <summary>
    /// With longest set, this writes fixed sample texts, a two-line status and the failure
    /// feedback, instead of live state. Otherwise it shows live state through UpdateState.
    /// </summary>
    internal void PreviewStatus(bool longest)
    {
        if (!SteelTheme.OfflinePreview) throw new InvalidOperationException("仅离线预览。");
        if (longest)
        {
            status.Text = "正在处理登录状态… · 自动更新运行中\n下次更新（本机时间）：2026-11-08 08:00:00";
            SetFeedback("登录失败，请核对账号、权限或额外验证后重试。");
            RenderFeedback();
            return;
        }
        UpdateState();
    }
    // Fixed label width keeps inputs on a single visual axis.
    static Control InputRow(string caption, TextBox input)
    {
        // The first column is fixed at 48 px, so every caption has the same width and the inputs
        // start at the same x.
        TableLayoutPanel row = new TableLayoutPanel {Height = 34, ColumnCount = 2, RowCount = 1, Dock = DockStyle.Top, Margin = Padding.Empty};
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        row.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty }, 0, 0);
        row.Controls.Add(new RoundedInputPanel(input) { Dock = DockStyle.Fill, Margin = new Padding(0, 1, 0, 1) }, 1, 0);
        return row;
    }

    static Label CopyLabel(string text)
    {
        return new Label { Text = text, AutoSize = true, ForeColor = Color.FromArgb(91, 105, 119) };
    }
    static Label CardTitle(string text)
    {
        return new Label { Text = text, AutoSize = true, ForeColor = SteelTheme.Accent, Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 2) };
    }
    static FlowLayoutPanel ButtonRow()
    {
        return new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = Padding.Empty, WrapContents = false, BackColor = Color.White };
    }
    static void AddCardRow(TableLayoutPanel body, Control control)
    {
        // RowCount++ yields the old count as the new row index. For example, the title takes row
        // 0, so the account row lands in row 1. Margins are zeroed so the card padding alone sets
        // the spacing.
        int row = body.RowCount++; body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        control.Margin = Padding.Empty; body.Controls.Add(control, 0, row);
    }
    static Panel CreateCard(string title, out TableLayoutPanel body)
    {
        Panel card = new Panel { Dock = DockStyle.Fill, AutoScroll = false, BackColor = Color.White, Padding = new Padding(4) };
        card.Paint += delegate (object sender, PaintEventArgs e)
        {
            // 18 is twice the 9 px corner radius. Smaller cards are left unpainted rather than
            // given a degenerate outline.
            if (card.Width < 18 || card.Height < 18) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The half-pixel offset and the width and height minus 1 keep the 1 px stroke inside
            // the client area.
            using (System.Drawing.Drawing2D.GraphicsPath path = RoundedGeometry.Outline(new RectangleF(0.5F, 0.5F, card.Width - 1, card.Height - 1), 9F))
            using (Pen pen = new Pen(SteelTheme.Line)) e.Graphics.DrawPath(pen, path);
        };
        TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 0, Margin = Padding.Empty, BackColor = Color.White };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Labels wrap to the card width.
        content.SizeChanged += delegate
        {
            // MaximumSize with height 0 leaves height unbounded, so AutoSize labels wrap at the
            // width. For example, a 300 px client with no padding and a 6 px label margin gives a
            // wrap width of 294.
            int width = Math.Max(1, content.ClientSize.Width - content.Padding.Horizontal);
            foreach (Control child in content.Controls)
            {
                Label label = child as Label;
                if (label != null) label.MaximumSize = new Size(Math.Max(1, width - label.Margin.Horizontal), 0);
            }
        };
        // The title always occupies row 0, and the returned body lets callers append rows below
        // it.
        AddCardRow(content, CardTitle(title)); card.Controls.Add(content); body = content; return card;
    }

    void LoadSavedOnce()
    {
        Form ownerForm = FindForm();
        // Preview mode, a completed attempt, closing, or a hidden panel or form all defer or skip
        // the read.
        if (SteelTheme.OfflinePreview || initialized || closing || !Visible || ownerForm == null || !ownerForm.Visible) return;
        string[] saved = null;
        try
        {
            saved = SavedLogin.Load(session.Key);
            // The result is treated as account then password, and null means nothing is stored.
            if (saved != null) { account.Text = saved[0]; password.Text = saved[1]; remember.Checked = true; }
        }
        catch { AddLog("已保存的登录信息无法读取，请重新输入或清除；未自动删除文件。"); }
        finally { if (saved != null) Array.Clear(saved, 0, saved.Length); initialized = true; }
    }

    bool ClearSaved()
    {
        try
        {
            SavedLogin.Clear(session.Key); AddLog("已清除此站点保存的登录信息。"); return true;
        }
        catch { AddLog("保存文件未确认清除，请检查本机文件权限。"); return false; }
    }

    void Ui(Action action)
    {
        // Before a handle exists nothing is applied. OnHandleCreated later renders one current
        // snapshot.
        if (closing || IsDisposed) return;
        // A hidden page may exist before its WinForms handle. Do not mutate controls and
        // do not present stale status while hidden; show one current snapshot on demand.
        if (!IsHandleCreated) return;
        try
        {
            // BeginInvoke only queues the work, so the delegate rechecks closing in case Dispose
            // runs first. The catch covers a handle destroyed between the check and the call.
            if (InvokeRequired) { Action local = delegate { if (!closing && !IsDisposed) action(); }; BeginInvoke(local); }
            else action();
        }
        catch (InvalidOperationException) { }
    }

    void SetFeedback(string text) { lock (feedbackSync) feedback = text; }
    /// <summary>
    /// Traces: the previous event was logging in and now neither flag is set, giving login failed.
    /// The previous event was logged in and now neither flag is set, giving session expired. When
    /// neither case applies, the stored text is kept.
    /// </summary>
    void CaptureFeedback()
    {
        bool login = session.IsLoggingIn; bool logged = session.IsLoggedIn;
        lock (feedbackSync)
        {
            if (login) feedback = "登录中，请稍候…";
            else if (logged) feedback = "登录成功，可用于搜索。";
            else if (observedLogin) feedback = "登录失败，请核对账号、权限或额外验证后重试。";
            else if (observedLoggedIn) feedback = "会话已失效，请重新登录。";
            observedLogin = login; observedLoggedIn = logged;
        }
    }
    void RenderFeedback()
    {
        string message; lock (feedbackSync) message = feedback;
        // Live session flags override the stored text. A stale success text shown while logged out
        // is turned into the expired notice.
        if (session.IsLoggingIn) message = "登录中，请稍候…";
        else if (session.IsLoggedIn) message = "登录成功，可用于搜索。";
        else if (message == "登录成功，可用于搜索。") message = "会话已失效，请重新登录。";
        loginFeedback.Text = message;
        bool loggedIn = session.IsLoggedIn && !session.IsLoggingIn;
        // Failure is detected by message prefix and gets error colours. A live login gets success
        // colours, and anything else gets the accent colours.
        bool failed = message.StartsWith("登录失败") || message.StartsWith("会话已失效") || message.StartsWith("退出未完成");
        loginFeedback.ForeColor = failed ? Color.FromArgb(153, 52, 42) : loggedIn ? Color.FromArgb(22, 104, 66) : SteelTheme.Accent;
        loginFeedback.BackColor = failed ? Color.FromArgb(255, 239, 235) : loggedIn ? Color.FromArgb(231, 246, 237) : Color.FromArgb(234, 244, 249);
    }
    /// <summary>
    /// Capture runs on the raising thread before the UI hop, so the observed flags follow event
    /// order even while the panel has no handle.
    /// </summary>
    void SessionChanged() { CaptureFeedback(); Ui(UpdateState); }
    void SessionMessage(string text)
    {
        // Only these two exact session messages change the feedback. Every other message returns
        // without a refresh, so any wording change on either side breaks the match.
        if (text == "已注销此站点。已停止调度并清除内存会话；已保存的密码需单独清除。") SetFeedback("已退出登录；本机保存信息可单独清除。");
        else if (text == "操作失败，会话已清除，自动刷新已停止；请到官网核对权限、限制和操作结果后重新登录。不会自动重试。") SetFeedback("会话已失效，请重新登录。");
        else return; Ui(UpdateState);
    }

    /// <summary>
    /// Journal writes stop once closing is set.
    /// </summary>
    void AddLog(string text) { if (!closing) session.Journal.Add(text); }

    internal static string DisplayMessage(string text)
    {
        // Exact session messages are mapped to user-facing wording.
        switch (text)
        {
            case "登录成功。仅建立共享会话，尚未刷新。":
                return "登录成功，可用于搜索。自动更新尚未开始。";
            case "已注销此站点。已停止调度并清除内存会话；已保存的密码需单独清除。":
                return "已退出登录并停止更新。本机保存的登录信息仍保留，可单独清除。";
            case "开始一次刷新并核对结果。不会自动重发刷新请求。":
                return "正在更新并核对结果，不会自动重复提交。";
            case "本次刷新已通过既有客户端的结果核对（仅其支持的列表范围）。":
                return "本次更新已完成列表核对，仅涵盖当前支持核对的列表，不代表网站全部数据。";
            case "操作失败，会话已清除，自动刷新已停止；请到官网核对权限、限制和操作结果后重新登录。不会自动重试。":
                return "操作未成功，已退出登录并停止更新，不会自动重试。请到网站核对权限、限制与实际结果后重新登录。";
            case "已到更新时段边界，本次变更请求未发送；等待下次允许时段，保留登录。":
                return "已超出更新时段，本次更新未提交。将等待下次开放时段，登录仍保留。";
            case "自动刷新已停止。停止本身不注销登录。":
                return "自动更新已暂停，登录状态未因此改变。";
            case "请求取消或超时，自动刷新已停止；请核对官网后重新登录。":
                return "请求已取消或超时，自动更新已停止。请到网站核对后重新登录。";
            case "自动刷新已停止，不重试。请核对官网状态和当前登录。":
                return "自动更新遇到问题，已停止且不会重试。请核对网站状态与当前登录。";
        }
        // The wait message has variable text, so it is matched by ordinal prefix. Null and unknown
        // texts come back unchanged.
        if (text != null && text.StartsWith("已抽取等待 ", StringComparison.Ordinal))
            return "已安排本轮等待，首次不会立即更新。超出开放时段将顺延至次日08:00，电脑休眠期间错过的更新不会补发。";
        return text;
    }

    /// <summary>
    /// Ui drops updates until the handle exists, so this renders the first real state.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); UpdateState(); }

    internal void RefreshVersionState() { UpdateState(); }

    void UpdateState()
    {
        if (closing) return;
        bool refreshing = session.IsAutoRefreshing, logged = session.IsLoggedIn, idle = !busy && !session.IsLoggingIn;
        // Logout stays available while the session is logging in, except during this panel's own
        // login, which sets busy.
        login.Enabled = idle && !refreshing && session.VersionAllowed; logout.Enabled = !busy && (logged || session.IsLoggingIn);
        account.Enabled = password.Enabled = remember.Enabled = clear.Enabled = idle && !refreshing;
        minimum.Enabled = maximum.Enabled = idle && !refreshing;
        // Start needs a live login, no running task and an allowed version. Stop is enabled only
        // while refreshing.
        start.Enabled = idle && logged && !refreshing && session.VersionAllowed; stop.Enabled = refreshing;
        RenderFeedback();
        DateTime? scheduled = session.NextRefresh;
        status.Text = (busy || session.IsLoggingIn ? "正在处理登录状态…" : logged ? "已登录" : "未登录") +
            (refreshing ? " · 自动更新运行中" : " · 自动更新未运行") + Environment.NewLine +
            (scheduled.HasValue ? "下次更新（本机时间）：" + scheduled.Value.ToString("yyyy-MM-dd HH:mm:ss") : "暂无下次更新计划");
    }

    async Task Login()
    {
        if (busy || closing) return;
        // Present actual login readiness rather than failing late in the transport.
        if (!session.VersionAllowed) { SetFeedback(AppVersionGate.BlockedMessage); UpdateState(); return; }
        // The account must contain non-whitespace, but the password only has to be non-empty.
        if (string.IsNullOrWhiteSpace(account.Text) || password.Text.Length == 0)
        {
            SetFeedback("登录失败，请输入账号和密码。");
            UpdateState();
            AddLog("请输入此站点账号和密码。");
            return;
        }
        SetFeedback("登录中，请稍候…");
        busy = true; UpdateState();
        // The account is trimmed and the password is kept as typed. remember is captured before
        // the await, so a later toggle does not change the save decision.
        string accountText = account.Text.Trim();
        string passwordText = password.Text;
        bool rememberNow = remember.Checked;
        try
        {
            // When not remembering, stored data is deleted before any network call, and the login
            // is aborted if deletion fails. The finally block still resets busy.
            if (!rememberNow && !ClearSaved())
            {
                SetFeedback("登录失败：本机保存信息未确认清除，请重试。"); return;
            }
            // The password box is cleared before the request, and the values live on only in the
            // locals.
            password.Clear();
            // Both clients turn off automatic redirects. SiteClient gets a fresh cookie container,
            // and MysspClient receives ChooseCompany for account selection.
            IRefreshClient client = session.Key == "myssp"
                ? (IRefreshClient)new MysspClient(ChooseCompany, session.GuardTransport(new RefreshHoursHandler(new HttpClientHandler { AllowAutoRedirect = false })))
                : new SiteClient(session.GuardTransport(new RefreshHoursHandler(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new System.Net.CookieContainer(), UseCookies = true })));
            AddLog("正在登录网站，不会立即更新。");
            await session.LoginAsync(client, accountText, passwordText, closingToken.Token);
            // Credentials are saved only if the panel is still open, remember was checked at the
            // click, and the session reports a login.
            if (!closing && rememberNow && session.IsLoggedIn)
            {
                try { SavedLogin.Save(session.Key, accountText, passwordText); AddLog("已在本机保存登录信息。"); }
                catch { AddLog("登录成功，但保存失败；下次需重新输入。"); }
            }
        }
        catch (OperationCanceledException)
        {
            SetFeedback("登录失败：已取消或超时，请重试。");
            AddLog("登录已取消或请求超时，未开始更新。");
        }
        catch
        {
            SetFeedback("登录失败，请核对账号、权限或额外验证后重试。");
            AddLog("登录未成功，未开始更新。请到网站核对账号、权限或是否需要额外验证。");
        }
        finally
        {
            // The locals are nulled and busy is reset on every path, and the UI is refreshed
            // unless the panel is closing.
            accountText = null; passwordText = null; busy = false;
            if (!closing) { password.Clear(); UpdateState(); }
        }
    }

    async Task Logout()
    {
        if (busy || closing) return;
        SetFeedback("正在退出登录…");
        busy = true; UpdateState();
        // The success feedback is set only after LogoutAsync completes. Any exception leaves a
        // retry hint instead.
        try { await session.LogoutAsync(); SetFeedback("已退出登录；本机保存信息可单独清除。"); }
        catch { SetFeedback("退出未完成，请关闭此面板后重试。"); AddLog("退出登录未正常完成，已请求停止更新。请关闭此面板后重试。"); }
        finally { busy = false; if (!closing) { password.Clear(); UpdateState(); } }
    }

    // Used only while logging in.
    string ChooseCompany(object[] companies)
    {
        // Returns null for an empty list or while closing, which the caller receives like a
        // cancelled choice.
        if (closing || companies == null || companies.Length == 0) return null;
        // When called off the UI thread, Invoke blocks the caller until the dialog is closed.
        if (InvokeRequired) return (string)Invoke(new Func<object[], string>(ChooseCompany), new object[] { companies });
        using (Form picker = new Form { Text = "选择公司", Size = new Size(600, 250), Padding = new Padding(24), Font = new Font("Microsoft YaHei UI", 9.5F), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent })
        {
            ComboBox list = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (object company in companies)
            {
                Dictionary<string, object> item = MysspClient.Object(company); object name, id;
                item.TryGetValue("compName", out name);
                // A missing compId throws, while a missing compName only leaves the caption
                // without a name.
                if (!item.TryGetValue("compId", out id)) throw new InvalidOperationException("公司信息不完整。");
                list.Items.Add(Convert.ToString(name) + "（" + Convert.ToString(id) + "）");
            }
            // Nothing is preselected and OK stays disabled until the user picks an entry, so the
            // choice is always explicit.
            list.SelectedIndex = -1;
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            SteelButton ok = new SteelButton { Text = "使用所选公司", Tag = "primary", Enabled = false, AutoSize = true, DialogResult = DialogResult.OK };
            SteelButton cancel = new SteelButton { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
            list.SelectedIndexChanged += delegate { ok.Enabled = list.SelectedIndex >= 0; };
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            picker.Controls.Add(list); picker.Controls.Add(buttons);
            picker.Controls.Add(new Label { Text = "此账号关联多个公司，请明确选择本次使用的公司。", Dock = DockStyle.Top, Height = 40, ForeColor = SteelTheme.Muted });
            picker.AcceptButton = ok; picker.CancelButton = cancel;
            SteelTheme.Apply(picker);
            // Items were added in array order, so the selected index maps straight back to
            // companies. Cancel or closing yields null.
            return picker.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0 && !closing
                ? Convert.ToString(MysspClient.Object(companies[list.SelectedIndex])["compId"]) : null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !closing)
        {
            // closing is set before anything else, so late callbacks and the queued Ui delegates
            // become no-ops.
            closing = true; session.Changed -= SessionChanged; session.Message -= SessionMessage;
            // Cancelling before disposal lets a pending LoginAsync observe the token. The panel
            // then disposes the session it was given.
            closingToken.Cancel();
            session.Dispose(); closingToken.Dispose(); password.Clear();
        }
        base.Dispose(disposing);
    }

}
