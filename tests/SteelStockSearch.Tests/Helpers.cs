/*
 * Shared test plumbing. Answer is an HttpMessageHandler that records each request and replies
 * through a supplied function. Ui sends every UI test to one background STA thread that owns a
 * WinForms synchronization context. Ui also walks control trees, clicks buttons by their text,
 * calls protected grid handlers by reflection, and pumps messages until a condition holds or time
 * runs out. SearchForm builds three SearchSession objects, logs in the ones given a handler,
 * enables dqz with JSON built by Dqz/DqzRow, and shows a StockSearchPanel. Search fills the need
 * rows and waits for the search to end. Test parallelization is disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// SendAsync adds each request to Requests before reading its body as a string, which is empty when
/// there is no content, and passes both to reply. Tests compare Requests.Count before and after an
/// action to prove that no request was sent.
/// </summary>
sealed class Answer : HttpMessageHandler {
    readonly Func<HttpRequestMessage, string, HttpResponseMessage> reply;
    internal readonly List<HttpRequestMessage> Requests = new List<HttpRequestMessage>();
    internal Answer(Func<HttpRequestMessage, string, HttpResponseMessage> reply) { this.reply = reply; }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        Requests.Add(request);
        string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
        return reply(request, body);
    }
    /// <summary>
    /// Builds a 200 OK reply with UTF-8 content of the given media type, which is text/html unless
    /// another is passed.
    /// </summary>
    internal static HttpResponseMessage Text(string text, string type = "text/html") => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(text, Encoding.UTF8, type) };
}

static class Ui {
    // Mono's WinForms posts every continuation to the thread that first made its synchronization context, so all UI tests run on one thread.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new System.Collections.Concurrent.BlockingCollection<Action>();
    /// <summary>
    /// The thread is a background thread, so it does not keep the test process alive. It uses STA
    /// because WinForms controls expect it. It sets its context before taking any work, and
    /// GetConsumingEnumerable blocks between items instead of spinning.
    /// </summary>
    static Ui() {
        var thread = new Thread(() => { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); foreach (Action action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }
    /// <summary>
    /// Queues body on the UI thread and blocks the caller until body finishes. An exception from
    /// body is captured and rethrown here with its original stack trace, so xUnit reports the real
    /// failure rather than a wrapped error.
    /// </summary>
    internal static void Run(Action body) {
        Exception error = null;
        using (var done = new ManualResetEventSlim()) { Work.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } }); done.Wait(); }
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }
    /// <summary>
    /// Pre-order and depth-first: each child comes before its own descendants, and the root itself
    /// is left out. Find therefore returns the earliest match in this order.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    /// <summary>
    /// A null match takes the first control of type T. If no control matches, First throws
    /// InvalidOperationException and the test fails.
    /// </summary>
    internal static T Find<T>(Control root, Func<T, bool> match = null) where T : Control => All(root).OfType<T>().First(c => match == null || match(c));
    internal static Button Button(Control root, string text) => Find<Button>(root, b => b.Text == text);
    internal static void Click(Control root, string text) => Button(root, text).PerformClick();
    /// <summary>
    /// Looks up the grid's non-public instance method with that name and a single
    /// DataGridViewCellEventArgs parameter, for example OnCellDoubleClick. This simulates a click
    /// on cell (column, row) without mouse input.
    /// </summary>
    internal static void Raise(DataGridView grid, string handler, int column, int row) => typeof(DataGridView).GetMethod(handler, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(DataGridViewCellEventArgs) }, null).Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
    /// <summary>
    /// Processes window messages every 20 ms until done returns true, and throws TimeoutException
    /// after the given number of seconds (20 by default). Because this runs on the UI thread,
    /// awaited work posted to that thread only moves forward inside this loop.
    /// </summary>
    internal static void Pump(Func<bool> done, int seconds = 20) {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) { if (DateTime.UtcNow > end) throw new TimeoutException(); Application.DoEvents(); Thread.Sleep(20); }
    }
    /// <summary>
    /// Call this before the action that opens a modal dialog, because that action blocks. The timer
    /// keeps ticking inside the dialog's own message loop. It picks the first visible open form of
    /// type T, matching the title if one is given, disposes itself so act runs only once, and then
    /// runs act.
    /// </summary>
    internal static void AnswerDialog<T>(Action<T> act, string title = null) where T : Form {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate { T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => title == null || f.Text == title); if (dialog != null && dialog.Visible) { timer.Dispose(); act(dialog); } };
        timer.Start();
    }
    /// <summary>
    /// Puts the given row objects in a code-200 response with pageCount 1 and rowCount equal to the
    /// number of rows. With no rows, the list is empty and rowCount is 0.
    /// </summary>
    internal static string Dqz(params string[] rows) => "{\"code\":200,\"data\":{\"list\":[" + string.Join(",", rows) + "],\"pageCount\":1,\"rowCount\":" + rows.Length + "}}";
    /// <summary>
    /// Only id, company, spec and product vary between rows. Material, origin, piece count, price,
    /// contacts and add time are the same in every row.
    /// </summary>
    internal static string DqzRow(string id, string company, string spec, string product = "无缝钢管") => "{\"factory_id\":\"" + id + "\",\"factory_show_name\":\"" + company + "\",\"inventory_spec\":\"" + spec + "\",\"inventory_name\":\"" + product + "\",\"inventory_material\":\"20#\",\"inventory_producing_area\":\"天津\",\"inventory_piece\":\"5\",\"inventory_price\":\"4800\",\"factory_tel\":\"022-1234567\",\"factory_contact\":\"13800000000\",\"inventory_add_time\":\"1765000000\"}";
    // A panel on a shown form with the public dqz source answering from rows.
    internal static Form SearchForm(out StockSearchPanel panel, Func<string, string> dqz, HttpMessageHandler wfggw = null, HttpMessageHandler myssp = null) {
        // The sessions are in the fixed order wfggw, myssp, dqz, so sessions[0] and sessions[1]
        // are the ones logged in below.
        var sessions = new[] { new SearchSession("wfggw", "聊城钢管现货网"), new SearchSession("myssp", "我的钢管"), new SearchSession("dqz", "大邱庄现货网") };
        // Login runs on a thread-pool thread, which has no UI synchronization context, and is then
        // waited on. Its continuations therefore never post back to this blocked UI thread, so
        // Wait cannot deadlock.
        if (wfggw != null) Task.Run(() => sessions[0].LoginAsync(new SiteClient(wfggw, null, (t, c) => Task.FromResult(0)), "steel01", "pass01", CancellationToken.None)).Wait();
        if (myssp != null) Task.Run(() => sessions[1].LoginAsync(new MysspClient(c => null, myssp), "13900000001", "pass01", CancellationToken.None)).Wait();
        // The dqz handler passes the request body to dqz, so a test picks the page it returns by
        // matching text such as pageNo=1 in that body.
        sessions[2].EnablePublic(new DqzClient(new Answer((r, body) => Answer.Text(dqz(body), "application/json"))));
        // Showing the form and pumping messages once creates the handles and lays out the panel
        // before the test touches it.
        var form = new Form { Width = 1300, Height = 900 }; panel = new StockSearchPanel(sessions); form.Controls.Add(panel); form.Show(); Application.DoEvents();
        return form;
    }
    /// <summary>
    /// Each entry is "product spec", split on a space, and entry i fills need row i. The wait ends
    /// when the query button is enabled again and the cancel button is hidden. On timeout, every
    /// label's text is joined into the exception message to show where the search stopped.
    /// </summary>
    internal static void Search(StockSearchPanel panel, params string[] productSpecs) {
        var rows = All(panel).OfType<SectionNeedRow>().ToList();
        for (int i = 0; i < productSpecs.Length; i++) { string[] parts = productSpecs[i].Split(' '); rows[i].Product.Text = parts[0]; rows[i].Spec.Text = parts[1]; }
        Click(panel, "一键查询");
        try { Pump(() => Button(panel, "一键查询").Enabled && !Button(panel, "取消本次").Visible); }
        catch (TimeoutException) { throw new TimeoutException(string.Join(" | ", All(panel).OfType<Label>().Select(l => l.Text))); }
    }
    /// <summary>
    /// Returns the first DataGridView placed directly on the tab page with that title.
    /// </summary>
    internal static DataGridView Grid(Control panel, string page) => Find<TabPage>(panel, p => p.Text == page).Controls.OfType<DataGridView>().First();
}
