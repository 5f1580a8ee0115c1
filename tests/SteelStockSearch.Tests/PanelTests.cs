/*
 * UI tests for the panels around the search page. Each runs on the shared UI thread through Ui.Run
 * and is shown in a form by Host or on its own. Field reads private instance fields by name
 * through reflection, so renaming one of those fields breaks these tests. The tests check the
 * action delegates of the platform pages, MainWindow tab switching, the need-row list, the weight
 * calculator, journals and filters, the contact page, and the share dialog's demo counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class PanelTests {
    /// <summary>
    /// Only non-public instance fields are searched. For a missing name, GetField returns null and
    /// this line throws NullReferenceException.
    /// </summary>
    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    /// <summary>
    /// Showing the form and pumping once creates handles and lays out the page before any button is
    /// clicked.
    /// </summary>
    static Form Host(Control page) { var form = new Form { Width = 1200, Height = 800 }; form.Controls.Add(page); form.Show(); Application.DoEvents(); return form; }

    [Fact]
    public void PlatformPagesButtonsCallTheirActions() => Ui.Run(() => {
        int query = 0, contact = 0;
        using (Form a = Host(new PublicPlatformPanel(() => query++))) Ui.Click(a, "前往货源查询");
        using (Form b = Host(new PendingPlatformPanel(() => contact++))) Ui.Click(b, "联系我");
        Assert.Equal(1, query); Assert.Equal(1, contact);
        using (var window = new MainWindow(new AppUpdateService(t => Task.FromResult(new byte[0]), () => DateTimeOffset.UtcNow, u => { }, new Version(1, 0)))) {
            // Tab 4 holds a 联系我 button that must switch to the 联系我 tab and select index 2 of
            // ContactSections. Tab 3 holds 前往货源查询, which must bring up the 货源查询 tab.
            window.Show(); window.Pages.SelectedIndex = 4; Application.DoEvents(); Ui.Click(window.Pages.SelectedTab, "联系我");
            Assert.Equal("联系我", window.Pages.SelectedTab.Text); Assert.Equal(2, Ui.Find<TabControl>(window.Pages.SelectedTab, t => t.Name == "ContactSections").SelectedIndex);
            window.Pages.SelectedIndex = 3; Application.DoEvents(); Ui.Click(window.Pages.SelectedTab, "前往货源查询");
            Assert.Equal("货源查询", window.Pages.SelectedTab.Text);
        }
    });

    [Fact]
    public void SizeListGrowsShrinksClearsAndDeletesRows() => Ui.Run(() => {
        using (Form form = Ui.SearchForm(out StockSearchPanel panel, body => Ui.Dqz())) {
            Func<List<SectionNeedRow>> rows = () => Ui.All(panel).OfType<SectionNeedRow>().ToList();
            // The list starts with 10 rows: adding makes 11 and removing brings it back to 10. A
            // second 减少规格 while the last row has a spec still leaves 10, so a filled row is kept.
            // Its own Delete button does remove it.
            Ui.Click(panel, "添加规格"); Assert.Equal(11, rows().Count);
            Ui.Click(panel, "减少规格"); Assert.Equal(10, rows().Count);
            rows()[9].Spec.Text = "108×6"; Ui.Click(panel, "减少规格"); Assert.Equal(10, rows().Count);
            rows()[9].Delete.PerformClick(); Assert.Equal(9, rows().Count);
            // 清空输入 empties every row's spec but keeps all the rows.
            rows()[0].Spec.Text = "159×8"; Ui.Click(panel, "清空输入");
            Assert.All(rows(), r => Assert.Equal("", r.Spec.Text));
        }
    });

    [Fact]
    public void WeightCalculatorComputesAppendsAndReportsBadInput() => Ui.Run(() => {
        var calculator = new SteelWeightCalculator();
        using (Form form = Host(calculator)) {
            TextBox[] dimensions = Field<TextBox[]>(calculator, "dimensionBoxes");
            // Kind index 0, first dimension 108, second dimension 6, length 6, quantity 10.
            Field<ComboBox>(calculator, "kindBox").SelectedIndex = 0; dimensions[0].Text = "108"; dimensions[1].Text = "6";
            Field<TextBox>(calculator, "lengthBox").Text = "6"; Field<TextBox>(calculator, "quantityBox").Text = "10";
            Ui.Click(calculator, "计算重量");
            // The expected 905.5703656 equals π × (108 − 6) × 6 × 6000 × 7.85e-6 × 10. The result
            // label shows 总重量 and the value on separate lines joined by CRLF.
            Assert.Contains("总重量\r\n905.5703656 kg", Field<Label[]>(calculator, "resultMetrics").Select(l => l.Text));
            Ui.Click(calculator, "追加到右侧记录 →"); TextBox notes = Field<TextBox>(calculator, "notesBox");
            // Appending copies the calculation, including 108, into the notes box, and 清除记录
            // empties it.
            Assert.Contains("108", notes.Text);
            Ui.Click(calculator, "清除记录"); Assert.Equal("", notes.Text);
            // A second dimension of 54 with 108 is refused, because 2 × 54 is not less than 108.
            // The check is strict, so the equal case fails.
            dimensions[1].Text = "54"; Ui.Click(calculator, "计算重量");
            Assert.Equal("圆管必须满足 2 × 壁厚 < 外径。", Field<Label>(calculator, "errorLabel").Text);
        }
    });

    [Fact]
    public void RunningRecordsShowASitesMessageUnderItsFilterOnly() => Ui.Run(() => {
        var sites = new[] { new SearchSession("wfggw", "聊城钢管现货网"), new SearchSession("myssp", "我的钢管") };
        var panel = new RunningRecordsPanel(sites);
        using (Form form = Host(panel)) {
            // The message goes into the second site's journal. The filter must show it at index 2
            // and hide it at index 1.
            sites[1].Journal.Add("我的钢管登录成功"); ComboBox filter = Ui.Find<ComboBox>(panel, c => c.Name == "RecordSiteFilter"); TextBox records = Ui.Find<TextBox>(panel, t => t.Name == "RunningRecords");
            filter.SelectedIndex = 2; Assert.Contains("我的钢管登录成功", records.Text);
            filter.SelectedIndex = 1; Assert.DoesNotContain("我的钢管登录成功", records.Text);
        }
        // 520 added entries leave 500: the first 20 (记录0 to 记录19) are dropped, so the snapshot
        // starts at 记录20.
        var journal = new SessionJournal(); for (int i = 0; i < 520; i++) journal.Add("记录" + i);
        Assert.Equal(500, journal.Snapshot().Length); Assert.Equal("记录20", journal.Snapshot()[0].Message);
    });

    [Fact]
    public void ContactPageSaysFeedbackIsNotConfiguredAndShowsTheCheck() => Ui.Run(() => {
        var update = new AppUpdateService(t => Task.FromResult(SiteTests.Manifest("2.32.0.0", "2.32.0.0")), () => DateTimeOffset.UtcNow, u => { }, new Version(2, 32, 0, 0));
        var panel = new AuthorContactPanel(update);
        using (Form form = Host(panel)) {
            // Tab index 1 has the feedback sender. Sending must put the not-configured message in
            // FeedbackServiceStatus.
            Ui.Find<TabControl>(panel).SelectedIndex = 1; Application.DoEvents(); Ui.Find<Button>(panel, b => b.Name == "SendFeedback").PerformClick();
            Assert.StartsWith("未配置留言服务，无法发送", Ui.Find<Label>(panel, l => l.Name == "FeedbackServiceStatus").Text);
            Ui.Find<TabControl>(panel).SelectedIndex = 0; Application.DoEvents();
            Ui.Find<Button>(panel, b => b.Name == "CheckLatest").PerformClick();
            // The version check finishes asynchronously, so messages are pumped until the success
            // label appears.
            Ui.Pump(() => Ui.All(panel).OfType<Label>().Any(l => l.Text == "版本验证通过，当前与服务器版本相同。"));
        }
    });

    [Fact]
    public void MallTabsAndUserGuide() => Ui.Run(() => {
        var mall = new SteelMallPanel(); var help = new SteelHelpPanel();
        using (Form a = Host(mall)) using (Form b = Host(help)) {
            // The tab titles must equal SteelMallPanel.Categories, in the same order.
            Assert.Equal(SteelMallPanel.Categories, Ui.Find<TabControl>(mall).TabPages.Cast<TabPage>().Select(p => p.Text));
            Assert.Contains("一键查询", Ui.Find<RichTextBox>(help).Text);
        }
    });

    [Fact]
    public void SoftwareSharingCopiesAndCountsTheDemo() => Ui.Run(() => {
        var written = new List<string>(); var model = new SoftwareShareModel();
        using (var dialog = new SoftwareShareDialog(model, written.Add)) {
            dialog.Show(); Application.DoEvents();
            // Copying writes exactly once through the supplied writer: the share text, a newline,
            // then the download link.
            Ui.Click(dialog, "复制分享链接"); Assert.Equal(SoftwareShareModel.ShareText + Environment.NewLine + SoftwareShareModel.PublishedDownloadLink, written.Single());
            Ui.Click(dialog, "模拟 +1"); Ui.Click(dialog, "模拟 +1"); Assert.Equal(2, model.DemoDownloads);
            Ui.Click(dialog, "重置演示"); Assert.Equal(0, model.DemoDownloads);
            // Two clicks count 2 and reset brings the count back to 0. After one more click,
            // closing the dialog must leave the count at 0.
            Ui.Click(dialog, "模拟 +1"); dialog.Close(); Assert.Equal(0, model.DemoDownloads);
        }
    });
}
