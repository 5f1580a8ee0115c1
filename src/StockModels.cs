/*
 * Builds a page request for one listing site from a StockQuery, then checks the reply's status,
 * rows and paging fields strictly and returns them as a StockPage of StockRow values. StockFold
 * groups rows from any source on normalized merchant, type, product, origin, spec, grade,
 * quantity, price and warehouse, keeping first-seen order, and accepts merchant links only in a
 * few fixed https shapes. RefreshHoursHandler sits in an HttpClient handler chain and throws
 * before sending any listing-refresh request outside 08:00–20:00 at UTC+8. RandomRefreshInterval
 * picks a refresh delay in seconds between two minute bounds without repeating the previous delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class MysspStockSearch {
    /// <summary>
    /// Validation runs before the category check, so a bad page throws even for unsupported
    /// categories. Square tube sends Width and Height, round bar sends Diameter, and any other
    /// category sends Diameter and Thickness as specifications and size. The page size of 50
    /// matches the largest size Parse accepts.
    /// </summary>
    internal static object Payload(StockQuery q, int page) {
        q.Validate(page);
        if (!q.Supports("myssp")) throw new InvalidOperationException("我的钢管尚未适配此品名类别，不猜测参数。");
        var square = q.Category == "方管";
        var round = q.Category == "圆钢";
        return new {
            designType = square ? 3 : (round ? 4 : 1), steelType = square ? 2 : (round ? 3 : 1), name = q.Product,
            origin = q.Origin, supplier = q.Company, city = "", specifications = square || round ? "" : q.Diameter,
            size = square || round ? "" : q.Thickness, steelGrade = q.Material, width = square ? q.Width : "",
            @long = square ? q.Height : "", diameter = round ? q.Diameter : "", current = page,
            customerSize = 50, isYearVip = 0
        };
    }
    /// <summary>
    /// The same page number goes to Parse so it can check the reply's current page against it.
    /// </summary>
    internal static async System.Threading.Tasks.Task<StockPage> Search(MysspClient client, StockQuery q,
                                                                       int page, System.Threading.CancellationToken token) {
        return Parse(await client.ApiRequest("/home/page", Payload(q, page), true, token), page);
    }
    /// <summary>
    /// Every listed row must have a numeric compId of 1 to 30 digits and non-empty supplier,
    /// specifications, name and steelGrade, or the whole page is rejected rather than partly
    /// returned. Price is always left empty for this source.
    /// </summary>
    internal static StockPage Parse(Dictionary<string, object> response, int page) {
        object code, data;
        if (!response.TryGetValue("code", out code) || Convert.ToString(code) != "200" || !response.TryGetValue("data", out data))
            throw new InvalidOperationException("第二站未接受搜索，请核对登录及会员权限。");
        var d = MysspClient.Object(data);
        object list;
        if (!d.TryGetValue("list", out list) || !(list is object[])) throw new InvalidOperationException("第二站搜索列表结构变化。");
        var rows = new List<StockRow>();
        foreach (var item in (object[])list) {
            var x = MysspClient.Object(item); string id = Value(x, "compId"), merchant = Value(x, "supplier"), spec = Value(x, "specifications");
            if (!System.Text.RegularExpressions.Regex.IsMatch(id, @"^\d{1,30}$") || merchant.Length == 0 || spec.Length == 0
                || Value(x, "name").Length == 0 || Value(x, "steelGrade").Length == 0)
                throw new InvalidOperationException("第二站货源缺少商家或规格等必要信息。");
            rows.Add(new StockRow { 来源 = "我的钢管", 类型 = "现", 品种 = Value(x, "name"), 产地 = Value(x, "origin"),
                规格 = spec, 材质 = Value(x, "steelGrade"), 数量 = Value(x, "num"), 价格 = "", 商家 = merchant, 电话 = Value(x, "contactIn"),
                手机 = Value(x, "contactPhone"), 更新时间 = Value(x, "updateAt"), 仓库 = Value(x, "warehouseLocation"),
                商家网页 = "https://myssp.cn/supplierDetail?c=" + id });
        }
        // size stays 50 when the reply has no size field. A present size must be 1 to 50.
        long total; int size = 50;
        if (!d.TryGetValue("total", out data) || !long.TryParse(Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture), out total) || total < 0)
            throw new InvalidOperationException("第二站搜索分页信息变化。");
        int current = page;
        if (d.TryGetValue("size", out data) &&
            (!int.TryParse(Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture), out size) || size < 1 || size > 50))
            throw new InvalidOperationException("第二站分页大小异常。");
        if (d.TryGetValue("current", out data) &&
            (!int.TryParse(Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture), out current) || current != page))
            throw new InvalidOperationException("第二站返回页码与请求不一致。");
        // Example: page 3, size 50, total 120 gives offset 100, so exactly min(50, 20) = 20 rows
        // are required. Page 4 gives offset 150 > 120 and throws. With total 100, page 3 has
        // offset 100, which is not greater than total, so an empty page is accepted.
        long offset = (long)(page - 1) * size;
        if (page < 1 || offset > total || rows.Count != Math.Min(size, total - offset))
            throw new InvalidOperationException("第二站返回数量与总数或分页大小不一致，可能截断，查询不完整。");
        // Page 2 of 120 at size 50: 100 < 120, so HasNext is true. Page 3: 150 is not below 120,
        // so it is false.
        return new StockPage { Rows = rows, HasNext = (long)page * size < total, Total = total, Size = size };
    }
    /// <summary>
    /// A missing key or null value yields "". Any other value is converted with the invariant
    /// culture and trimmed.
    /// </summary>
    static string Value(Dictionary<string, object> row, string key) {
        object value; return row.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim() : "";
    }
}

// A pure fold over already-parsed rows.
internal sealed class StockGroup {
    /// <summary>
    /// Each shared field is read from the first member, so a group must hold at least one row
    /// before these are read. Fold never creates an empty group.
    /// </summary>
    public string 商家 { get { return Members[0].商家; } }
    public string 品种 { get { return Members[0].品种; } }
    public string 规格 { get { return Members[0].规格; } }
    public string 材质 { get { return Members[0].材质; } }
    public string 产地 { get { return Members[0].产地; } }
    public string 数量 { get { return Members[0].数量; } }
    public string 价格 { get { return Members[0].价格; } }
    /// <summary>
    /// Distinct sources are joined with "、" in the order their rows were added.
    /// </summary>
    public string 来源 { get { return string.Join("、", Members.Select(x => x.来源).Distinct().ToArray()); } }
    public int 记录数 { get { return Members.Count; } }
    public string 联系电话 { get { return ContactNumbers.ForRows(Members); } }
    /// <summary>
    /// Fold never sets 标记 or 备注.
    /// </summary>
    public string 标记 { get; set; }
    public string 备注 { get; set; }
    internal readonly List<StockRow> Members = new List<StockRow>();
}
internal static class StockFold {
    // Exact duplicates are removed by whole-row identity, not by a projection of selected fields.
    internal static string ExactKey(StockRow r) {
        // Each value is prefixed with its length, so "ab","c" gives "2:ab1:c" and cannot collide
        // with "a","bc" ("1:a2:bc"). Null is written as "-1:", which keeps it distinct from ""
        // ("0:").
        var b = new System.Text.StringBuilder();
        foreach (var value in new[] { r.来源, r.类型, r.品种, r.产地, r.规格, r.材质, r.数量, r.价格, r.商家, r.电话,
                                      r.手机, r.更新时间, r.商家网页, r.仓库 })
            if (value == null) b.Append("-1:"); else b.Append(value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(value);
        return b.ToString();
    }
    /// <summary>
    /// Null becomes "". All whitespace is removed and letters are upper-cased with invariant rules.
    /// </summary>
    static string Norm(string v) { return System.Text.RegularExpressions.Regex.Replace(v ?? "", @"\s+", "").ToUpperInvariant(); }
    static string Spec(string v) {
        // Splits on ×, x, X or * with optional spaces. Parts that parse as plain decimals are
        // rewritten without trailing zeros, so "89.0 x 4.50" becomes "89×4.5". Signed values and
        // values with thousands separators fail that parse and are only normalized as text.
        var parts = System.Text.RegularExpressions.Regex.Split(v ?? "", @"\s*[×xX*]\s*");
        return string.Join("×", parts.Select(x => {
            decimal n;
            return decimal.TryParse(x, System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out n)
                ? n.ToString("0.################", System.Globalization.CultureInfo.InvariantCulture) : Norm(x);
        }).ToArray());
    }
    /// <summary>
    /// Phones, update time and source are not part of the key, so matching rows from different
    /// sources share one group. A blank merchant is replaced by source plus page link, so unnamed
    /// merchants from different pages stay apart. Groups come out in the order of their first row,
    /// and members keep input order.
    /// </summary>
    internal static System.Collections.Generic.List<StockGroup> Fold(System.Collections.Generic.IEnumerable<StockRow> rows) {
        var groups = new System.Collections.Generic.Dictionary<string, StockGroup>();
        var ordered = new System.Collections.Generic.List<StockGroup>();
        foreach (var r in rows) {
            string merchant = string.IsNullOrWhiteSpace(r.商家) ? r.来源 + "|" + r.商家网页 : r.商家;
            var fields = new[] { Norm(merchant), Norm(r.类型), Norm(r.品种), Norm(r.产地),
                Spec(r.规格), Norm(r.材质), Norm(r.数量), Norm(r.价格), Norm(r.仓库) };
            // The length prefixes keep a "|" inside a field from shifting the field boundaries.
            string key = string.Join("|", fields.Select(x => x.Length + ":" + x).ToArray());
            StockGroup g;
            if (!groups.TryGetValue(key, out g)) { g = new StockGroup(); groups.Add(key, g); ordered.Add(g); }
            g.Members.Add(r);
        }
        return ordered;
    }
    internal static Uri SafeCompanyUrl(string value) {
        Uri u;
        // A link is accepted only as absolute https on port 443 with no user info or fragment.
        // After that it must match one of three path-and-query shapes, and the two query patterns
        // allow a single numeric parameter and nothing else.
        if (!Uri.TryCreate(value, UriKind.Absolute, out u) || u.Scheme != "https" || u.Port != 443
            || u.UserInfo.Length != 0 || u.Fragment.Length != 0)
            throw new InvalidOperationException("商家链接不是受支持的官网地址。");
        // Links to the site's own company resources are passed to Site.SafeUrl, which builds the
        // returned Uri.
        if (u.Host == Site.Origin.Host && u.AbsolutePath.StartsWith("/Company/Resources/", StringComparison.OrdinalIgnoreCase))
            return Site.SafeUrl(value);
        if (u.Host == "myssp.cn" && u.AbsolutePath == "/supplierDetail"
            && System.Text.RegularExpressions.Regex.IsMatch(u.Query, @"^\?c=\d{1,30}$")) return u;
        if (u.Host == "www.dqzgg.com" && u.AbsolutePath == "/factory/index.html"
            && System.Text.RegularExpressions.Regex.IsMatch(u.Query, @"^\?id=\d{1,30}$")) return u;
        throw new InvalidOperationException("商家链接不是受支持的官网货源页。");
    }
}

// The 08:00 (inclusive) to 20:00 (exclusive) Beijing window governs only listing-refresh calls.
internal static class RefreshHours {
    // DateTimeOffset instants are time-zone neutral; +08:00 is used only to name the official window.
    internal static bool IsAllowed(DateTimeOffset now) { int h = now.ToOffset(TimeSpan.FromHours(8)).Hour; return h >= 8 && h < 20; }
    internal static DateTimeOffset NextAllowed(DateTimeOffset now) {
        // An allowed instant is returned as it is, only expressed at +08:00.
        var beijing = now.ToOffset(TimeSpan.FromHours(8)); if (IsAllowed(beijing)) return beijing;
        var opening = new DateTimeOffset(beijing.Year, beijing.Month, beijing.Day, 8, 0, 0, beijing.Offset);
        // Example: 05:00+08:00 gives 08:00 the same day, and 21:30+08:00 gives 08:00 the next day.
        return beijing.Hour < 8 ? opening : opening.AddDays(1);
    }
}

// One unified layer refuses refresh HTTP after 19:59:59.999+08:00 and before
// 08:00:00.000+08:00. An injected clock enables deterministic boundary tests.
internal sealed class RefreshHoursException : InvalidOperationException {
    internal RefreshHoursException()
        : base("仅北京时间08:00（含）至20:00（不含）允许更新；此请求未发送。") {}
}


/// <summary>
/// The clock is read once per refresh request and defaults to DateTimeOffset.UtcNow.
/// </summary>
internal sealed class RefreshHoursHandler : System.Net.Http.DelegatingHandler {
    readonly Func<DateTimeOffset> now;
    internal RefreshHoursHandler(System.Net.Http.HttpMessageHandler inner)
        : this(inner, () => DateTimeOffset.UtcNow) {}
    internal RefreshHoursHandler(System.Net.Http.HttpMessageHandler inner, Func<DateTimeOffset> clock) : base(inner) {
        if (clock == null) throw new ArgumentNullException("clock");
        now = clock;
    }
    /// <summary>
    /// The path is unescaped first, so percent-encoded letters still match. On the first host,
    /// "Refresh" must appear at or after index 6, which is past the "/User/" prefix. Null or
    /// relative URIs never count as refresh requests.
    /// </summary>
    internal static bool IsRefreshRequest(Uri uri) {
        if (uri == null || !uri.IsAbsoluteUri) return false;
        string path = Uri.UnescapeDataString(uri.AbsolutePath);
        return (String.Equals(uri.Host, "www.wfggw.cn", StringComparison.OrdinalIgnoreCase)
                && path.StartsWith("/User/", StringComparison.OrdinalIgnoreCase)
                && path.IndexOf("Refresh", 6, StringComparison.OrdinalIgnoreCase) >= 0)
            || (String.Equals(uri.Host, "api.mysteelpipe.com", StringComparison.OrdinalIgnoreCase)
                && path.StartsWith("/upload/updateAllDate/", StringComparison.OrdinalIgnoreCase));
    }
    protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(
            System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken cancellationToken) {
        // A cancelled token throws before the hours check. Non-refresh requests pass through at
        // any hour, and the clock is not read for them.
        cancellationToken.ThrowIfCancellationRequested();
        // A denied attempt is rejected locally before any named handler or connection can transmit it.
        if (IsRefreshRequest(request.RequestUri) && !RefreshHours.IsAllowed(now())) throw new RefreshHoursException();
        return base.SendAsync(request, cancellationToken);
    }
}

internal static class RandomRefreshInterval {
    /// <summary>
    /// min and max are minutes in 31–1440, and the result is seconds in [min*60, max*60] inclusive.
    /// previous is excluded only when it lies in that range. Example: 31–32 minutes gives 1860–1920
    /// seconds, 61 values. With previous 1900, Next(60) yields c in 1860–1919, and any c ≥ 1900 is
    /// shifted up by one, so 1900 is skipped and the other 60 values are equally likely.
    /// </summary>
    internal static int PickSeconds(int min, int max, int? previous, Random random) {
        if (min < 31 || min > 1440)
            throw new ArgumentOutOfRangeException("min");
        if (max < 31 || max > 1440)
            throw new ArgumentOutOfRangeException("max");
        if (min > max) throw new ArgumentException("最小分钟数不能大于最大分钟数。");
        if (random == null) throw new ArgumentNullException("random");
        int lower = min * 60, upper = max * 60;
        // With equal bounds the single value is returned even if it equals previous.
        if (lower == upper) return lower;
        bool restrict = previous.HasValue && previous.Value >= lower && previous.Value <= upper;
        int c = lower + random.Next(upper - lower + 1 - (restrict ? 1 : 0));
        return restrict && c >= previous.Value ? c + 1 : c;
    }
}
