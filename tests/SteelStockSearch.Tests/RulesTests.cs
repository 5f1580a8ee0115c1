/*
 * Unit tests without UI for the parsing and planning rules. They cover spec normalising,
 * StockQuery validation, URLs and row re-checks, page parsing for the three sources, the
 * procurement planner, contact merging, the inquiry-plan store, saved logins, and text import.
 * Most refusals are expected as InvalidOperationException; the plan store's outside-change check
 * throws IOException instead. Small builders (Myssp, Stock, Need, Planned) make only the fields
 * each rule reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class RulesTests {
    /// <summary>
    /// Returns the error text when parsing fails and the normalised form otherwise, so a single
    /// string assertion covers both outcomes. The middle argument is always empty here.
    /// </summary>
    static string Spec(string raw, string product) { SteelSectionSpec s = SteelSectionSpec.Parse(raw, "", product); return s.Error ?? s.Normalized; }

    [Fact]
    public void SpecParsingNormalisesAndRefuses() {
        // The separators X, space and * all become ×, and a trailing .0 is dropped: 108 X 6.0
        // gives 108×6, and 89 4 gives 89×4.
        Assert.Equal("108×6", Spec("108 X 6.0", "无缝钢管")); Assert.Equal("89×4", Spec("89 4", "无缝钢管")); Assert.Equal("100×50×5", Spec("100*50*5", "方管"));
        Assert.StartsWith("DN为公称口径", Spec("DN100", "无缝钢管"));
        // An H-prefixed size under product 槽钢 is refused as a mismatch between prefix and product.
        Assert.Equal("规格前缀与品名不一致，请校对", Spec("H200×200×8×12", "槽钢"));
        // The wall must be under half the outer size: 20×10 is refused because 10 is exactly half,
        // while 20×9.99 passes.
        Assert.Equal("壁厚必须小于外径的一半", Spec("20×10", "无缝钢管")); Assert.Equal("20×9.99", Spec("20×9.99", "无缝钢管"));
        // Model sizes such as 20a are kept as they are. With the 槽 prefix and no product, the
        // parse is marked ModelOnly.
        Assert.Equal("20a", Spec("20a", "槽钢")); Assert.True(SteelSectionSpec.Parse("槽20a", "", "").ModelOnly);
        Assert.Equal("Φ25", Spec("Φ25", "圆钢"));
        // Three dimensions under 椭圆管 are given the category 方管.
        Assert.Equal("方管", SteelSectionSpec.Parse("100×50×3", "", "椭圆管").Category);
    }

    [Fact]
    public void QueryValidatesBuildsAddressesAndRechecksRows() {
        // Validate refuses a 方管 query that has only a diameter, and a 圆钢 query that also has a
        // thickness.
        Assert.Throws<InvalidOperationException>(() => new StockQuery { Category = "方管", Diameter = "100" }.Validate(1));
        Assert.Throws<InvalidOperationException>(() => new StockQuery { Category = "圆钢", Diameter = "25", Thickness = "2" }.Validate(1));
        var round = new StockQuery { Product = "无缝钢管", Diameter = "108", Thickness = "6" };
        // Page 1 for a round tube carries Field, ClassID=0, the URL-encoded product title, koujing
        // and bihou for the two sizes, and page=1. Page 2 leaves out ClassID.
        Assert.Equal("/Resources/Search?Field=zonghe&ClassID=0&title=%E6%97%A0%E7%BC%9D%E9%92%A2%E7%AE%A1&koujing=108&bihou=6&page=1", round.Url(1).PathAndQuery);
        Assert.DoesNotContain("ClassID", round.Url(2).Query);
        // A 方管 query uses p for the category and g0, g1 for height and width. For page 1 there is
        // no page parameter.
        Assert.Equal("/Resources/Search?p=%E6%96%B9%E7%AE%A1&g0=100&g1=50", new StockQuery { Category = "方管", Product = "方矩管", Height = "100", Width = "50" }.Url(1).PathAndQuery);
        // A 圆钢 query with only a diameter has no URL form and is refused.
        Assert.Throws<InvalidOperationException>(() => new StockQuery { Category = "圆钢", Diameter = "25" }.Url(1));
        var square = new StockQuery { Category = "方管", Product = "方管", Height = "100", Width = "50" };
        // A wfggw row of 矩形管 with its sides written as 50×100 passes a 100×50 方管 query, so side
        // order and that product name are accepted there. A row of 类型 期 is rejected as 非现货.
        Assert.Null(square.MismatchReason(new StockRow { 来源 = "聊城钢管现货网", 类型 = "现", 品种 = "矩形管", 规格 = "50×100×5" }));
        Assert.Equal("非现货", round.MismatchReason(new StockRow { 类型 = "期", 品种 = "无缝钢管", 规格 = "108×6" }));
        // A 圆钢 row written Φ25 matches a diameter-25 query.
        Assert.Null(new StockQuery { Category = "圆钢", Product = "圆钢", Diameter = "25" }.MismatchReason(new StockRow { 类型 = "现", 品种 = "圆钢", 规格 = "Φ25" }));
        // For dqz the side order matters: 100*50*5 matches NormalizedSpec 100×50, but 50*100*5 is
        // refused with the size-mismatch reason.
        var dqz = new StockQuery { Category = "方管", Product = "方管", NormalizedSpec = "100×50" };
        Assert.Null(dqz.MismatchReason(new StockRow { 来源 = "大邱庄现货网", 类型 = "现", 品种 = "方矩管", 规格 = "100*50*5" }));
        Assert.Equal("尺寸格式或数值不匹配", dqz.MismatchReason(new StockRow { 来源 = "大邱庄现货网", 类型 = "现", 品种 = "方矩管", 规格 = "50*100*5" }));
    }

    /// <summary>
    /// One wfggw result row. data-json holds the company name and contacts, and there are ten
    /// cells, from the type to the update time.
    /// </summary>
    const string Row = "<tr class=\"list\" data-json='{\"i\":\"恒通\",\"l\":\"0635\",\"h\":\"139\"}'><td>现</td><td>无缝钢管</td><td>聊城</td><td>108×6</td><td>20#</td><td>5吨</td><td>4650</td><td><a href=\"/Company/Resources/31\">恒通</a></td><td>库</td><td>12-12</td></tr>";

    [Fact]
    public void SearchPageParsingAndNextLink() {
        // A page with 搜索结果 and the row gives one stock row, whose 商家 comes from data-json.
        Assert.Equal("恒通", StockParser.Parse("搜索结果" + Row).Single().商家);
        // These are refused: a login redirect script, a row missing one cell, a page with neither
        // results nor an empty marker, and a results table with only a header row. 页次：1/0页 alone
        // is a valid empty result.
        Assert.Throws<InvalidOperationException>(() => StockParser.Parse("<script>location.href='/User/Login'</script>" + Row));
        Assert.Throws<InvalidOperationException>(() => StockParser.Parse(Row.Replace("<td>库</td>", "")));
        Assert.Empty(StockParser.Parse("页次：1/0页"));
        Assert.Throws<InvalidOperationException>(() => StockParser.Parse("<html>维护中</html>"));
        Assert.Throws<InvalidOperationException>(() => StockParser.Parse("<h2>搜索结果</h2><table><tr><th>类型</th></tr></table>"));
        var current = new Uri("https://www.wfggw.cn/Resources/Search?page=1");
        // Two 下一页 links to the same target are accepted and resolved against the current URL.
        // Links to two different pages are refused, and a 下一页 that is not a link means there is no
        // next page.
        Assert.Equal("https://www.wfggw.cn/Resources/Search?page=2", StockParser.NextUrl("<a href=\"/Resources/Search?page=2\">下一页</a><a href=\"/Resources/Search?page=2\">下一页</a>", current).AbsoluteUri);
        Assert.Throws<InvalidOperationException>(() => StockParser.NextUrl("<a href=\"/Resources/Search?page=2\">下一页</a><a href=\"/Resources/Search?page=3\">下一页</a>", current));
        Assert.Null(StockParser.NextUrl("<span>下一页</span>", current));
    }

    [Fact]
    public void AccountPageTimesAndRefreshEntry() {
        // Times joins the bold time text and the following th cell with a |. A page without them
        // is refused.
        Assert.Equal("2026-12-01 09:15|12-2", Site.Times("<td>无缝钢管</td><td> <b>2026-12-01 09:15</b> </td><th>12-2</th><td>2-30</td>"));
        Assert.Throws<InvalidOperationException>(() => Site.Times("<td>无缝钢管</td>"));
        const string button = "<a href=\"javascript:;\" onclick=\"RefreshRes();\">一键刷新资源</a>", script = "<script>function RefreshRes(){ $.ajax({url:'/User/RefreshUserRes',data:{User:'Ab1'},cache:false,type:'post'}); }</script>";
        // RefreshUser reads the User value from the RefreshRes ajax call only when there is
        // exactly one refresh button and cache comes before type. A second button, or swapping
        // cache and type, is refused.
        Assert.Equal("Ab1", Site.RefreshUser(button + script));
        Assert.Throws<InvalidOperationException>(() => Site.RefreshUser(button + button + script));
        Assert.Throws<InvalidOperationException>(() => Site.RefreshUser(button + script.Replace("cache:false,type:'post'", "type:'post',cache:false")));
        // RefreshUrl accepts a refresh link only to /User/RefreshRes. A link to another path is
        // refused, and so is the javascript button, whose href is not a path.
        Assert.Equal("/User/RefreshRes", Site.RefreshUrl("<a href=\"/User/RefreshRes\">一键刷新资源</a>").AbsolutePath);
        Assert.Throws<InvalidOperationException>(() => Site.RefreshUrl("<a href=\"/User/RefreshLogout\">一键刷新资源</a>"));
        Assert.Throws<InvalidOperationException>(() => Site.RefreshUrl(button));
    }

    /// <summary>
    /// Builds a decoded response with rows identical list entries, the given total, page size 50,
    /// and the given current page.
    /// </summary>
    static Dictionary<string, object> Myssp(int rows, int total, int current) => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject("{\"code\":\"200\",\"data\":{\"list\":[" + string.Join(",", Enumerable.Repeat("{\"compId\":\"1\",\"supplier\":\"华达\",\"specifications\":\"108*6\",\"name\":\"无缝钢管\",\"steelGrade\":\"20#\"}", rows)) + "],\"total\":" + total + ",\"size\":50,\"current\":" + current + "}}");

    [Fact]
    public void MysspPagesMustAddUp() {
        // 120 rows at 50 per page make 3 pages. Page 2 with 50 rows has a next page; page 3 with
        // 20 rows (120 − 100) is the last. 19 rows on page 3, a current page that differs from the
        // requested one, and an empty page 4 are all refused.
        Assert.True(MysspStockSearch.Parse(Myssp(50, 120, 2), 2).HasNext);
        Assert.False(MysspStockSearch.Parse(Myssp(20, 120, 3), 3).HasNext);
        Assert.Throws<InvalidOperationException>(() => MysspStockSearch.Parse(Myssp(19, 120, 3), 3));
        Assert.Throws<InvalidOperationException>(() => MysspStockSearch.Parse(Myssp(20, 120, 2), 3));
        Assert.Throws<InvalidOperationException>(() => MysspStockSearch.Parse(Myssp(0, 120, 4), 4));
    }

    [Fact]
    public void DqzPayloadAndThreePageLimit() {
        // A 方管 query becomes a form whose json field names product 方矩管, writes the spec with * in
        // place of ×, and sets product_type "3". Asking for page 4 is refused.
        Dictionary<string, string> payload = DqzClient.Payload(new StockQuery { Category = "方管", Product = "方管", NormalizedSpec = "100×50×5", Height = "100", Width = "50" }, 1);
        var json = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(payload["json"]);
        Assert.Equal("方矩管", json["product_id"]); Assert.Equal("100*50*5", json["inventory_spec"]); Assert.Equal("3", json["product_type"]);
        Assert.Throws<InvalidOperationException>(() => DqzClient.Payload(new StockQuery { Product = "无缝钢管", Diameter = "108", Thickness = "6" }, 4));
        // On page 3 the parse has no next page and carries a SourceLimit, while the same body on
        // page 2 reports HasNext. 数量 reads 件：5 from inventory_piece, and a factory_id of x5 is
        // refused.
        StockPage last = DqzClient.Parse(Ui.Dqz(Ui.DqzRow("5", "永信", "108*6")), 3);
        Assert.False(last.HasNext); Assert.NotNull(last.SourceLimit); Assert.Equal("件：5", last.Rows[0].数量);
        Assert.True(DqzClient.Parse(Ui.Dqz(Ui.DqzRow("5", "永信", "108*6")), 2).HasNext);
        Assert.Throws<InvalidOperationException>(() => DqzClient.Parse(Ui.Dqz(Ui.DqzRow("x5", "永信", "108*6")), 1));
    }

    static StockRow Stock(string company, string spec, string quantity = "5") => new StockRow { 来源 = "大邱庄现货网", 类型 = "现", 品种 = "无缝钢管", 商家 = company, 规格 = spec, 数量 = quantity };
    /// <summary>
    /// A need carries only a product and a normalised spec; the dqz rows it is matched against use
    /// * as the separator.
    /// </summary>
    static ProcurementNeed Need(string spec) => new ProcurementNeed { Query = new StockQuery { Product = "无缝钢管", NormalizedSpec = spec } };

    [Fact]
    public void PlannerPrefersOneSupplierThenCombinesAndSkipsZeroStock() {
        var needs = new List<ProcurementNeed> { Need("108×6"), Need("159×8") };
        // Supplier 甲 has both sizes, so plan 1 is the one-supplier plan naming 甲. In the second
        // set no supplier has both sizes, so plan 1 combines two suppliers. 丙, whose only row has
        // quantity 0, is left out of Suppliers.
        ProcurementResult one = ProcurementPlanner.Build(needs, new[] { Stock("甲", "108*6"), Stock("甲", "159*8"), Stock("乙", "108*6") });
        Assert.StartsWith("方案1 · 一家全覆盖", one.Plans[0].方案); Assert.Equal("甲", one.Plans[0].商家组合);
        ProcurementResult two = ProcurementPlanner.Build(needs, new[] { Stock("甲", "108*6"), Stock("乙", "159*8"), Stock("丙", "159*8", "0") });
        Assert.StartsWith("方案1 · 组合全覆盖", two.Plans[0].方案); Assert.Equal(2, two.Plans[0].商家数);
        Assert.DoesNotContain(two.Suppliers, s => s.商家 == "丙");
    }

    [Fact]
    public void ContactNumbersMergeWithoutRepeats() {
        // Entries are split on full-width comma and semicolon, and null is skipped. The mobile
        // number, written once with dashes and once without, appears once in its dashed form,
        // after the landline and the contact name.
        Assert.Equal("0635-8881001、王经理、138-0013-8000", ContactNumbers.Merge(new[] { "138-0013-8000，王经理", "0635-8881001；13800138000", null }));
    }

    /// <summary>
    /// Every string field is set, and each supplier is numbered by i, so each item is distinct.
    /// </summary>
    static StockRow Planned(int i) => new StockRow { 来源 = "大邱庄现货网", 类型 = "现", 品种 = "无缝钢管", 商家 = "商家" + i, 规格 = "108*6", 材质 = "20#", 产地 = "天津", 数量 = "5", 价格 = "", 电话 = "", 手机 = "", 更新时间 = "", 仓库 = "", 商家网页 = "" };

    [Fact]
    public void PlanStoreKeepsFiftyReadsVersionOneAndRefusesAnOutsideChange() {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"); DateTimeOffset now = DateTimeOffset.UtcNow;
        // The clock advances one second on every read, so each added item gets a later time.
        var store = new InquiryPlanStore(file, () => now = now.AddSeconds(1));
        bool duplicate; InquiryPlanItem first = store.Add(Planned(0), out duplicate);
        // 51 adds leave 50 items, and the first one added is no longer listed.
        for (int i = 1; i <= 50; i++) store.Add(Planned(i), out duplicate);
        Assert.Equal(50, store.List().Count); Assert.DoesNotContain(store.List(), x => x.Id == first.Id);
        // Appending a single space to the file is enough for the next Add to throw IOException.
        File.AppendAllText(file, " ");
        Assert.Throws<IOException>(() => store.Add(Planned(99), out duplicate));
        string legacy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        // A version-1 file holds one item. Its Stock maps each name in InquiryPlanStore.Fields to
        // the StockRow property of that name, with null written as empty. The store must read it
        // as one batch and keep its price note.
        var stock = InquiryPlanStore.Fields.ToDictionary(f => f, f => (object)(typeof(StockRow).GetProperty(f).GetValue(Planned(1), null) ?? ""));
        File.WriteAllText(legacy, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "Version", 1 }, { "Items", new[] { new Dictionary<string, object> { { "Version", 1 }, { "Id", Guid.NewGuid().ToString("D") }, { "Stock", stock }, { "AddedAtUtcTicks", now.UtcTicks.ToString() }, { "Quoted", true }, { "PriceNote", "旧" } } } } }));
        var old = new InquiryPlanStore(legacy, () => now);
        Assert.Single(old.Batches()); Assert.Equal("旧", old.List().Single().PriceNote);
    }

    [Fact]
    public void SavedLoginRoundTrip() {
        // Load returns the account and password in that order, and after Clear it returns null.
        SavedLogin.Save("myssp", "13900000001", "密码1");
        Assert.Equal(new[] { "13900000001", "密码1" }, SavedLogin.Load("myssp"));
        SavedLogin.Clear("myssp"); Assert.Null(SavedLogin.Load("myssp"));
    }

    [Fact]
    public void ImportTextFindsCategoriesAndRefusesLongLines() {
        List<ImportedSteelSpec> found = SteelSpecImporter.Parse("槽钢：20a；品名：无缝钢管 108×6 材质：20#\n方管 100x50x5 | Φ25圆钢", "清单", CancellationToken.None);
        Assert.Equal(new[] { "槽钢 20a", "自动识别 108×6", "方管 100x50x5", "圆钢 Φ25" }, found.Select(x => x.Category + " " + x.Spec));
        Assert.Equal("无缝钢管 20#", found[1].Product + " " + found[1].Material); Assert.Equal("清单 · 第2行", found[2].Source);
        Assert.Throws<InvalidOperationException>(() => SteelSpecImporter.Parse(new string('x', 8193), "清单", CancellationToken.None));
    }
}
