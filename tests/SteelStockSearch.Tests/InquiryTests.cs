/*
 * Tests per-supplier inquiry notes. One UI test saves a note from the all-stock grid through
 * InquiryDialog, finds it with local search, and then clears it. Another test drives InquiryStore
 * with a clock it controls and a temporary file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class InquiryTests {
    [Fact]
    public void NoteSavedFromAllStockIsFoundByLocalSearchAndCleared() => Ui.Run(() => {
        // Page one has three rows from two suppliers, and any other page gets an empty list.
        string page1 = Ui.Dqz(Ui.DqzRow("11", "津源钢管", "108*6"), Ui.DqzRow("12", "津源钢管", "108*6.0"), Ui.DqzRow("13", "华北管业", "108*6"));
        using (Form form = Ui.SearchForm(out StockSearchPanel panel, body => body.Contains("pageNo=1") ? page1 : Ui.Dqz())) {
            Ui.Search(panel, "无缝钢管 108×6");
            DataGridView grid = Ui.Grid(panel, "全部货源");
            int row = grid.Rows.Cast<DataGridViewRow>().First(r => ((StockRow)r.DataBoundItem).商家 == "华北管业").Index;
            // The dialog handler is armed before the double-click, because the double-click opens
            // the dialog modally and blocks until it closes.
            Ui.AnswerDialog<InquiryDialog>(d => { Ui.Find<CheckBox>(d).Checked = true; Ui.Find<TextBox>(d).Text = "报价4750含税"; Ui.Click(d, "保存记录"); });
            Ui.Raise(grid, "OnCellDoubleClick", 1, row);
            // The local search box is found as a TextBox whose parent is a RoundedInputPanel
            // inside the control named LocalSearchTools.
            Ui.Find<TextBox>(panel, t => t.Parent is RoundedInputPanel && t.Parent.Parent.Name == "LocalSearchTools").Text = "4750含税"; Ui.Click(panel, "搜索");
            Assert.Equal(new[] { "华北管业" }, grid.Rows.Cast<DataGridViewRow>().Select(r => ((StockRow)r.DataBoundItem).商家).Distinct());
            Assert.Equal("已询过价", ((StockRow)grid.Rows[0].DataBoundItem).标记);
            Ui.AnswerDialog<InquiryDialog>(d => Ui.Click(d, "清除记录"));
            Ui.Raise(grid, "OnCellDoubleClick", 1, 0);
            // A new InquiryStore created with no arguments must no longer return a note for that
            // supplier.
            Assert.Null(new InquiryStore().Get("华北管业"));
        }
    });
    [Fact]
    public void StoreForgetsAfter72HoursAndKeepsAnOutsideChange() {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"); DateTimeOffset now = DateTimeOffset.UtcNow;
        var store = new InquiryStore(path, () => now);
        // 71 hours after saving, the note is still there; 2 hours later, at 73 hours, it is gone.
        // Expiry therefore falls between these two points, which is the 72-hour limit in the test
        // name.
        store.Save("华北管业", true, "报价4750"); now = now.AddHours(71); Assert.NotNull(store.Get("华北管业"));
        now = now.AddHours(2); Assert.Null(store.Get("华北管业"));
        // A name that is only whitespace is refused.
        Assert.Throws<InvalidOperationException>(() => store.Get(" "));
        // Overwriting the file with {} from outside the store makes the next Save throw, and the
        // file keeps the outside content.
        store.Save("津源钢管", true, ""); File.WriteAllText(path, "{}");
        Assert.Throws<InvalidOperationException>(() => store.Save("津源钢管", false, "改"));
        Assert.Equal("{}", File.ReadAllText(path));
    }
}
