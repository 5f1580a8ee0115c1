/*
 * Holds steel stock search criteria, builds the site's search URL from them and decides whether a
 * returned StockRow fits. Url always runs Validate first, so no URL is built from out-of-range or
 * inconsistent fields. Round tubes map fields to named query parameters, while square tubes use p,
 * g0 and g1. MismatchReason checks type, product, material, origin and company, then size, and
 * RoundFallbackQuery makes a copy with a fallback product for another round-tube search.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

sealed class StockQuery
{
    /// <summary>
    /// Empty strings act as "not given": Contains treats an empty term as matching anything.
    /// </summary>
    internal string Product = "", Diameter = "", Thickness = "", Material = "", Origin = "", Company = "";
    internal string Category = "圆管", Height = "", Width = "";
    internal string RawSpec = "", NormalizedSpec = "", ProductFallback = "";
    /// <summary>
    /// SpotOnly adds ClassID=0 to the first-page URL and makes MismatchReason reject rows whose
    /// type is not 现.
    /// </summary>
    internal bool SpotOnly = true;

    /// <summary>
    /// NormalizedSpec wins; otherwise the text follows the category, e.g. a round tube with
    /// Diameter 89 and Thickness 4 gives "89×4".
    /// </summary>
    internal string FullSpec
    {
        get
        {
            if (NormalizedSpec.Length > 0) return NormalizedSpec;
            if (Category == "方管") return Height + "×" + Width;
            if (Category == "圆钢") return Diameter;
            return Diameter + "×" + Thickness;
        }
    }

    /// <summary>
    /// dqz accepts every category, wfggw round and square tubes, myssp round tubes, square tubes
    /// and round bars.
    /// </summary>
    internal bool Supports(string source)
    {
        if (source == "dqz") return true;
        return (Category == "圆管" && (source == "wfggw" || source == "myssp")) ||
               ((source == "wfggw" || source == "myssp") && Category == "方管") ||
               (source == "myssp" && Category == "圆钢");
    }

    /// <summary>
    /// Each numeric field, when given, must parse in invariant culture with only a decimal point
    /// allowed, so "1,5" or "-3" fail, and must lie in (0, 10000].
    /// </summary>
    internal void Validate(int page)
    {
        if (RawSpec.Length > 0 || NormalizedSpec.Length > 0)
        {
            // RawSpec is preferred when both spec fields are set.
            var spec = SteelSectionSpec.Parse(RawSpec.Length > 0 ? RawSpec : NormalizedSpec, "", Product);
            if (spec.Error != null) throw new InvalidOperationException(spec.Error);
        }
        if (page < 1 || page > 10000) throw new InvalidOperationException("页码超出范围。");
        foreach (var number in new[] { Diameter, Thickness, Height, Width })
        {
            decimal d;
            if (number.Length > 0 && (!decimal.TryParse(number, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out d) || d <= 0 || d > 10000))
                throw new InvalidOperationException("口径和壁厚请输入大于零的数字，单位毫米。");
        }
        // Origin is not counted here, so a query that gives only an origin is rejected.
        if (NormalizedSpec.Length + RawSpec.Length + Product.Length + Diameter.Length + Thickness.Length + Height.Length +
            Width.Length + Material.Length + Company.Length == 0)
            throw new InvalidOperationException("请至少填写一个查询条件。");
        // Square tubes need Height and forbid Thickness and Diameter; round bars need Diameter
        // alone.
        if (Category == "方管" && (Height.Length == 0 || Thickness.Length != 0 || Diameter.Length != 0))
            throw new InvalidOperationException("方管须有至少一个边长，不可使用圆管外径。");
        if (Category == "圆钢" && (Diameter.Length == 0 || Thickness.Length != 0 || Height.Length != 0 || Width.Length != 0))
            throw new InvalidOperationException("圆钢只填写直径，第二框留空。");
    }

    internal Uri Url(int page)
    {
        Validate(page);
        if (Category == "方管")
            return new Uri(Site.Origin, "/Resources/Search?p=" +
                Uri.EscapeDataString(WfggwSquareProduct(Product.Length == 0 ? "方管" : Product)) +
                "&g0=" + Uri.EscapeDataString(Height) +
                (Width.Length == 0 ? "" : "&g1=" + Uri.EscapeDataString(Width)));
        if (Category != "圆管") throw new InvalidOperationException("聊城钢管现货网尚未适配此品名类别，不猜测参数。");
        var q = new Dictionary<string, string>{{"Field","zonghe"},{"ClassID",SpotOnly?"0":""},
            {"title",Product},{"koujing",Diameter},{"bihou",Thickness},
            {"material",Material},{"editor",Company},{"page",page.ToString(CultureInfo.InvariantCulture)}};
        // ClassID goes only on the first page; empty values are then dropped, so ClassID is left
        // out entirely when SpotOnly is false.
        if (page > 1) q.Remove("ClassID");
        return new Uri(Site.Origin, "/Resources/Search?" + string.Join("&",
            q.Where(x => x.Value.Length > 0).Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value)).ToArray()));
    }

    /// <summary>
    /// Gives null for non-round categories or an empty fallback; the copy's ProductFallback is
    /// cleared so matching on it uses only the fallback product.
    /// </summary>
    internal static StockQuery RoundFallbackQuery(StockQuery q)
    {
        if (q.Category != "圆管") return null;
        string fallback = SteelSectionSpec.RoundFallback(q.Product);
        if (fallback.Length == 0) return null;
        var clone = ProcurementPlanner.Clone(q);
        clone.Product = fallback; clone.ProductFallback = "";
        return clone;
    }

    internal bool Matches(StockRow r) { return MismatchReason(r) == null; }

    /// <summary>
    /// Returns null on a match, otherwise a short reason; checks run in a fixed order and the first
    /// failure wins.
    /// </summary>
    internal string MismatchReason(StockRow r)
    {
        if (SpotOnly && r.类型 != "现") return "非现货";
        bool wfggwSquare = Category == "方管" && r.来源 == "聊城钢管现货网";
        // For square rows from this site both sides map synonyms to 方管, so a 矩形管 row matches a 方管
        // query.
        string rowProduct = wfggwSquare ? WfggwSquareProduct(r.品种 ?? "") : SteelSectionSpec.ProductAlias(r.品种 ?? "");
        string queryProduct = wfggwSquare ? WfggwSquareProduct(Product) : SteelSectionSpec.ProductAlias(Product);
        // Matching is a case-insensitive substring test; ProductFallback supplies a second
        // accepted term.
        if (!Contains(rowProduct, queryProduct) && (ProductFallback.Length == 0 ||
                !Contains(rowProduct, ProductFallback))) return "品种不匹配";
        if (!Contains(r.材质, Material)) return "材质不匹配";
        if (!Contains(r.产地, Origin)) return "产地不匹配";
        if (!Contains(r.商家, Company)) return "公司不匹配";
        // Model-only specs need equal normalized text; otherwise the row needs at least as many
        // values with equal leading numbers, so 89×4×6000 fits 89×4.
        if (r.来源 == "大邱庄现货网" && NormalizedSpec.Length > 0)
        {
            var wanted = SteelSectionSpec.Parse(NormalizedSpec, "", Product);
            var row = SteelSectionSpec.Parse(r.规格, "", Product);
            if (row.Error != null) return "尺寸格式或数值不匹配";
            if (wanted.ModelOnly)
                return row.Normalized == wanted.Normalized ? null : "尺寸格式或数值不匹配";
            if (row.Values.Length < wanted.Values.Length) return "尺寸格式或数值不匹配";
            for (int i = 0; i < wanted.Values.Length; i++)
                if (!EqualNumber(row.Values[i], wanted.Values[i])) return "尺寸格式或数值不匹配";
            return null;
        }
        // Splits on ×, x, X or *, e.g. "40x60x3" gives three parts.
        var parts = Regex.Split(r.规格 ?? "", @"\s*[×xX*]\s*");
        if (Category == "方管")
        {
            // Needs two parts, or three with a positive third; with Width set the sides may come
            // in either order, so 40×60 fits Height 60, Width 40.
            if ((parts.Length != 2 && !(parts.Length == 3 && PositiveNumber(parts[2]))) ||
                (!EqualNumber(parts[0], Height) || (Width.Length > 0 && !EqualNumber(parts[1], Width))) &&
                (Width.Length == 0 || !EqualNumber(parts[1], Height) || !EqualNumber(parts[0], Width)))
                return "尺寸格式或数值不匹配";
            return null;
        }
        if (Category == "圆钢")
        {
            // A leading diameter sign is stripped, so "Φ20" equals Diameter "20".
            if (parts.Length != 1 || !EqualNumber(Regex.Replace(parts[0].Trim(), "^[ΦφØø]", ""), Diameter))
                return "尺寸格式或数值不匹配";
            return null;
        }
        if (Category != "圆管") return "品类未适配";
        // With neither Diameter nor Thickness given any spec passes; if either is given, the spec
        // must have exactly two parts.
        if ((Diameter.Length != 0 && (parts.Length != 2 || !EqualNumber(parts[0], Diameter))) ||
            (Thickness.Length != 0 && (parts.Length != 2 || !EqualNumber(parts[1], Thickness))))
            return "尺寸格式或数值不匹配";
        return null;
    }

    private static string WfggwSquareProduct(string value)
    {
        return value.Replace("方矩管", "方管").Replace("矩形管", "方管");
    }

    private static bool PositiveNumber(string value)
    {
        decimal d;
        return decimal.TryParse(value, NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out d) && d > 0 && d <= 10000;
    }

    private static bool Contains(string text, string term)
    {
        return (text ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Compares parsed values, so "4.0" equals "4"; text that does not parse on either side gives
    /// false.
    /// </summary>
    private static bool EqualNumber(string a, string b)
    {
        decimal x, y;
        return decimal.TryParse(a, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out x)
            && decimal.TryParse(b, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out y) && x == y;
    }
}
