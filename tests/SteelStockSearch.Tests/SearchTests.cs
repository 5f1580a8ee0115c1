/*
 * End-to-end search tests. StockSearchPanel runs against handlers for the three sources and is
 * checked through its grids, labels and buttons. Wfggw and Myssp accept any login and return one
 * row for a 108 size. Dqz returns two suppliers for 108 and one for 159 on page 1, and empty lists
 * otherwise. The tests cover merging results across sources, a refused spec that sends nothing,
 * cancel and resume, result filters, file import, and the comparison plan stored in the user's
 * local application data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class SearchTests {
    // 聊城钢管现货网: any login passes; a search for 108 mm round tube answers one row.
    internal static Answer Wfggw() => new Answer((r, body) => {
        string path = r.RequestUri.AbsolutePath;
        // A POST to /User/Login is answered with a 302 to /User/D, and that page carries a LogOut
        // link.
        if (path == "/User/Login" && r.Method == HttpMethod.Post) { var m = new HttpResponseMessage(HttpStatusCode.Found); m.Headers.Location = new Uri("/User/D", UriKind.Relative); return m; }
        if (path == "/User/D") return Answer.Text("<a href=\"/User/LogOut\">退出</a>");
        // Only a search whose query contains koujing=108 gets the row. Other searches get 页次：1/0页,
        // an empty result, and other paths get an empty form.
        if (path == "/Resources/Search" && r.RequestUri.Query.Contains("koujing=108"))
            return Answer.Text("<h2>搜索结果</h2><table><tr class=\"list\" data-json='{\"i\":\"聊城恒通\",\"l\":\"0635-1\",\"h\":\"13906351001\"}'><td>现</td><td>无缝钢管</td><td>聊城</td><td>108×6</td><td>20#</td><td>5吨</td><td>4650</td><td><a href=\"/Company/Resources/31\">聊城恒通</a></td><td>东库</td><td>2026-12-12 08:10</td></tr></table>页次：1/1页");
        return Answer.Text(path == "/Resources/Search" ? "页次：1/0页" : "<form></form>");
    });
    // 我的钢管: one company; a search for 108 mm round tube answers one row.
    internal static Answer Myssp() => new Answer((r, body) => {
        string path = r.RequestUri.AbsolutePath, data;
        // logFront lists one company, and token returns an access token for it. Search bodies are
        // told apart by the specifications value in their JSON.
        if (path == "/dobo-auth/logFront") data = "[{\"compId\":\"1001\",\"compName\":\"恒通\"}]";
        else if (path == "/dobo-auth/token") data = "{\"compId\":\"1001\",\"accessToken\":\"tok\"}";
        else if (body.Contains("\"specifications\":\"108\"")) data = "{\"list\":[{\"compId\":\"2001\",\"supplier\":\"华达钢管厂\",\"specifications\":\"108*6\",\"name\":\"无缝钢管\",\"steelGrade\":\"20#\",\"origin\":\"天津\",\"num\":\"15\",\"contactIn\":\"022-6888\",\"contactPhone\":\"13802200001\",\"updateAt\":\"2026-12-12 09:00:00\",\"warehouseLocation\":\"静海库\"}],\"total\":1,\"size\":50,\"current\":1}";
        else data = "{\"list\":[],\"total\":0,\"size\":50,\"current\":1}";
        return Answer.Text("{\"code\":\"200\",\"data\":" + data + "}", "application/json");
    });
    /// <summary>
    /// Factory id 52 is returned for both 108*6 and 159*8, so one company has stock for two needs.
    /// </summary>
    static string Dqz(string body) => body.Contains("pageNo=1") && body.Contains("108") ? Ui.Dqz(Ui.DqzRow("51", "永信钢管", "108*6"), Ui.DqzRow("52", "利达管业", "108*6")) : body.Contains("pageNo=1") && body.Contains("159") ? Ui.Dqz(Ui.DqzRow("52", "利达管业", "159*8")) : Ui.Dqz();
    /// <summary>
    /// Reads the StockRow bound to each grid row.
    /// </summary>
    static IEnumerable<StockRow> Stock(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Select(r => (StockRow)r.DataBoundItem);
    /// <summary>
    /// Joins the text of every label, so a test can look for a status message without knowing which
    /// label shows it.
    /// </summary>
    static string Status(StockSearchPanel panel) => string.Join("\n", Ui.All(panel).OfType<Label>().Select(l => l.Text));

    [Fact]
    public void SearchFillsSuppliersAndAllStockFromEachSourceAndAnInvalidRowStopsTheBatch() => Ui.Run(() => {
        Answer wfggw = Wfggw(), myssp = Myssp();
        using (Form form = Ui.SearchForm(out StockSearchPanel panel, Dqz, wfggw, myssp)) {
            Ui.Search(panel, "无缝钢管 108×6");
            // Rows from all three sources reach 全部货源; the sources are compared de-duplicated and
            // sorted.
            Assert.Equal(new[] { "大邱庄现货网", "我的钢管", "聊城钢管现货网" }, Stock(Ui.Grid(panel, "全部货源")).Select(s => s.来源).Distinct().OrderBy(x => x));
            string suppliers = string.Join("\n", Ui.Grid(panel, "按商家汇总").Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>()).Select(c => Convert.ToString(c.Value)));
            foreach (string company in new[] { "聊城恒通", "华达钢管厂", "永信钢管", "利达管业" }) Assert.Contains(company, suppliers);
            // Requests sent to the two login sources so far. After the refused search, this total
            // must not change.
            int sent = wfggw.Requests.Count + myssp.Requests.Count;
            Ui.Click(panel, "返回填写规格"); SectionNeedRow row = Ui.All(panel).OfType<SectionNeedRow>().First(); row.Spec.Text = "DN100";
            // DN100 is refused by spec parsing, so the dialog titled 本次未发送查询请求 must appear. It is
            // answered with OK, and the handler is armed before the click that opens it.
            bool warned = false; Ui.AnswerDialog<Form>(d => { warned = true; d.DialogResult = DialogResult.OK; }, "本次未发送查询请求");
            Ui.Click(panel, "一键查询"); Assert.True(warned);
            Assert.Contains("DN为公称口径", Status(panel)); Assert.Equal(sent, wfggw.Requests.Count + myssp.Requests.Count);
            // The earlier four rows stay: one from wfggw, one from myssp and two from dqz.
            Assert.Equal(4, Stock(Ui.Grid(panel, "全部货源")).Count());
        }
    });

    [Fact]
    public void CancelledSearchResumesWithTheRemainingPages() => Ui.Run(() => {
        // Page 1 has three rows and page 2 has one, so a completed search gives 4 rows.
        string page1 = Ui.Dqz(Ui.DqzRow("51", "永信钢管", "108*6"), Ui.DqzRow("52", "利达管业", "108*6"), Ui.DqzRow("53", "华达钢管厂", "108*6")), page2 = Ui.Dqz(Ui.DqzRow("54", "顺达", "108*6"));
        using (Form form = Ui.SearchForm(out StockSearchPanel panel, body => body.Contains("pageNo=1") ? page1 : body.Contains("pageNo=2") ? page2 : Ui.Dqz())) {
            Ui.All(panel).OfType<SectionNeedRow>().First().Spec.Text = "108×6";
            // Cancelling right after starting leaves the grid empty and enables 继续未完成查询. Resuming
            // must reach all 4 rows, after which resume is disabled again.
            Ui.Click(panel, "一键查询"); Ui.Click(panel, "取消本次");
            Ui.Pump(() => Ui.Button(panel, "继续未完成查询").Enabled);
            Assert.Empty(Stock(Ui.Grid(panel, "全部货源")));
            Ui.Click(panel, "继续未完成查询"); Ui.Pump(() => Stock(Ui.Grid(panel, "全部货源")).Count() == 4 && Ui.Button(panel, "一键查询").Enabled);
            Assert.False(Ui.Button(panel, "继续未完成查询").Enabled);
        }
    });

    [Fact]
    public void FiltersNarrowTheRowsAndShowAllRestoresThem() => Ui.Run(() => {
        using (Form form = Ui.SearchForm(out StockSearchPanel panel, Dqz, Wfggw())) {
            // 108 gives one wfggw row and two dqz rows, and 159 gives one dqz row, 4 in total.
            Ui.Search(panel, "无缝钢管 108×6", "无缝钢管 159×8");
            DataGridView grid = Ui.Grid(panel, "全部货源"); Ui.Click(panel, "全部货源");
            Assert.Equal(4, Stock(grid).Count());
            ComboBox need = Ui.Find<ComboBox>(panel, c => c.Name == "NeedResultFilter"), platform = Ui.Find<ComboBox>(panel, c => c.Name == "PlatformResultFilter");
            // NeedResultFilter index 2 leaves only the single 159*8 row. After it is set back to
            // index 0, the platform filter alone leaves the one wfggw row.
            need.SelectedIndex = 2; Assert.Equal(new[] { "159*8" }, Stock(grid).Select(s => s.规格));
            need.SelectedIndex = 0; platform.SelectedItem = "聊城钢管现货网"; Assert.Equal(new[] { "聊城恒通" }, Stock(grid).Select(s => s.商家));
            // The local search for 利达 keeps only that supplier's rows, across both sizes. 显示全部
            // brings back all 4.
            platform.SelectedIndex = 0; Ui.Find<TextBox>(panel, t => t.Name == "LocalResultSearch").Text = "利达"; Ui.Click(panel, "搜索");
            Assert.Equal(new[] { "利达管业" }, Stock(grid).Select(s => s.商家).Distinct());
            Ui.Click(panel, "显示全部"); Assert.Equal(4, Stock(grid).Count());
        }
    });

    /// <summary>
    /// Writes a minimal xlsx: a workbook with one sheet named 规格, its relationship, and one row per
    /// argument. An argument starting with &lt;c is written as raw cell XML; anything else becomes
    /// an inline-string cell.
    /// </summary>
    static string Xlsx(params string[] cells) {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create)) {
            void Put(string name, string text) { using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text); }
            Put("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"规格\" r:id=\"rId1\"/></sheets></workbook>");
            Put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            Put("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" + string.Concat(cells.Select(c => "<row>" + (c.StartsWith("<c") ? c : "<c t=\"inlineStr\"><is><t>" + c + "</t></is></c>") + "</row>")) + "</sheetData></worksheet>");
        }
        return path;
    }

    [Fact]
    public void FileImportFillsTheRowsAndOver200IsRefusedWhole() => Ui.Run(() => {
        string text = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt"), many = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        File.WriteAllText(text, "品名：无缝钢管 108×6 材质：20#\n方管 100*50*5\n");
        // 201 lines of sizes 101×6 to 301×6, one over the 200-row cap.
        File.WriteAllText(many, string.Join("\n", Enumerable.Range(1, 201).Select(i => (100 + i) + "×6")));
        using (Form form = Ui.SearchForm(out StockSearchPanel panel, body => Ui.Dqz())) {
            // The file chooser returns whatever chosen holds, and replacing the current rows is
            // always confirmed.
            string chosen = null; panel.SelectImportFile = image => chosen; panel.ConfirmImportReplacement = count => true;
            Func<string[]> specs = () => Ui.All(panel).OfType<SectionNeedRow>().Where(r => r.Spec.Text.Length > 0).Select(r => r.Product.Text + " " + r.Spec.Text).ToArray();
            // The import finishes asynchronously and the button is enabled again when it is done,
            // so the test pumps until then.
            chosen = text; Ui.Click(panel, "导入文件"); Ui.Pump(() => Ui.Button(panel, "导入文件").Enabled);
            Assert.Equal(new[] { "无缝钢管 108×6", "方管 100*50*5" }, specs());
            // The first cell is a formula whose cached value is 159×8. It is imported with an
            // empty product, which gives " 159×8". 槽钢 20a is split into product and spec. The
            // previous rows are replaced, not added to.
            chosen = Xlsx("<c t=\"str\"><f>B1&amp;\"×8\"</f><v>159×8</v></c>", "槽钢 20a"); Ui.Click(panel, "导入文件"); Ui.Pump(() => Ui.Button(panel, "导入文件").Enabled);
            Assert.Equal(new[] { " 159×8", "槽钢 20a" }, specs());
            // The 201-line file is refused whole: the rows stay unchanged and the status mentions
            // the 200-row cap.
            chosen = many; Ui.Click(panel, "导入文件"); Ui.Pump(() => Ui.Button(panel, "导入文件").Enabled);
            Assert.Equal(new[] { " 159×8", "槽钢 20a" }, specs()); Assert.Contains("超过200条安全上限", Status(panel));
        }
    });

    [Fact]
    public void ComparisonPlanAddsOnceSavesEditsDeletesAndReloads() => Ui.Run(() => {
        // The plan file sits under SteelStockSearch in the user's local application data. It is
        // deleted first so that counts start from zero.
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SteelStockSearch", "inquiry-plan.json");
        if (File.Exists(file)) File.Delete(file);
        using (Form form = Ui.SearchForm(out StockSearchPanel panel, Dqz)) {
            // The private removal-confirmation delegate is set to always agree, so delete actions
            // go ahead without a dialog.
            typeof(StockSearchPanel).GetField("confirmPlanRemoval", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(panel, new Func<string, bool>(text => true));
            Ui.Search(panel, "无缝钢管 108×6");
            DataGridView grid = Ui.Grid(panel, "全部货源"), plans = Ui.Grid(panel, "对比结果");
            // Adding row 0 twice and row 1 once leaves 2 items in one batch, so the repeated add
            // of row 0 is not stored again.
            Ui.Raise(grid, "OnCellContentClick", grid.Columns["AddInquiryPlan"].Index, 0); Ui.Raise(grid, "OnCellContentClick", grid.Columns["AddInquiryPlan"].Index, 0);
            Ui.Raise(grid, "OnCellContentClick", grid.Columns["AddInquiryPlan"].Index, 1);
            Assert.Equal(2, new InquiryPlanStore().List().Count); Assert.Single(new InquiryPlanStore().Batches());
            Func<DataGridViewRow> detail = () => plans.Rows.Cast<DataGridViewRow>().First(r => r.Tag is InquiryPlanItem);
            // If no item rows are shown yet, clicking the first comparison row brings them up.
            if (!plans.Rows.Cast<DataGridViewRow>().Any(r => r.Tag is InquiryPlanItem)) Ui.Raise(plans, "OnCellClick", 0, 0);
            // Columns 2 and 3 of an item row are the quoted flag and the price note. Setting them
            // must reach the store, which is read back through a new InquiryPlanStore.
            detail().Cells[2].Value = true; detail().Cells[3].Value = "含税4700"; Application.DoEvents();
            InquiryPlanItem saved = new InquiryPlanStore().List().First(x => x.Id == ((InquiryPlanItem)detail().Tag).Id);
            Assert.True(saved.Quoted); Assert.Equal("含税4700", saved.PriceNote);
            Ui.Click(panel, "对比结果"); plans.CurrentCell = detail().Cells[3]; plans.BeginEdit(true); plans.EditingControl.Text = "含税4800";
            // Editing through the cell editor and sending Enter to ProcessDialogKey commits the
            // value the way a keyboard user would. The test then waits until both the store and
            // the cell hold it.
            typeof(DataGridView).GetMethod("ProcessDialogKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plans, new object[] { Keys.Enter });
            Ui.Pump(() => new InquiryPlanStore().List().Any(x => x.PriceNote == "含税4800") && (string)detail().Cells[3].Value == "含税4800");
            // Column 1 carries the delete action. On an item row it removes that item, leaving 1;
            // on the row tagged DeleteBatchAction it removes the whole batch.
            Ui.Raise(plans, "OnCellContentClick", 1, detail().Index); Assert.Single(new InquiryPlanStore().List());
            Ui.Raise(plans, "OnCellContentClick", 1, plans.Rows.Cast<DataGridViewRow>().First(r => r.Tag != null && r.Tag.GetType().Name == "DeleteBatchAction").Index);
            Assert.Empty(new InquiryPlanStore().Batches());
            // After one more add, 清空全部记录 removes every item and every batch.
            Ui.Raise(grid, "OnCellContentClick", grid.Columns["AddInquiryPlan"].Index, 0); Ui.Click(panel, "对比结果"); Ui.Click(panel, "清空全部记录");
            Assert.Empty(new InquiryPlanStore().List()); Assert.Empty(new InquiryPlanStore().Batches());
        }
    });
}
