using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal sealed class ProcurementNeed
{
    internal StockQuery Query;
    internal string Label;
}

internal sealed class ProcurementResult
{
    internal string Summary;
    internal List<SupplierCoverage> Suppliers = new List<SupplierCoverage>();
    internal List<ProcurementPlan> Plans = new List<ProcurementPlan>();
}

internal sealed class SupplierCoverage
{
    internal List<StockRow> Rows = new List<StockRow>();
    internal HashSet<int> Covered = new HashSet<int>();
    internal Dictionary<int, List<string>> Origins = new Dictionary<int, List<string>>();
    public string 商家 { get; set; }
    public string 覆盖情况 { get; set; }
    public string 已覆盖规格 { get; set; }
    public string 简明规格 { get { return string.Join("；",Rows.Select(r=>(r.规格??"")+" "+(r.材质??"")+" "+(r.品种??"")).Distinct().ToArray()); } }
    public string 缺少规格 { get; set; }
    public string 规格产地 { get; set; }
    public string 联系电话 { get; set; }
    public string 标记 { get; set; }
    public string 备注 { get; set; }
    public int 覆盖种数 { get { return Covered.Count; } }
}

internal sealed class ProcurementPlan
{
    internal List<StockRow> Rows = new List<StockRow>();
    public string 方案 { get; set; }
    public string 商家组合 { get; set; }
    public string 分配明细 { get; set; }
    public string 未覆盖规格 { get; set; }
    public string 说明 { get; set; }
    public int 商家数 { get; set; }
}

internal static class ProcurementPlanner
{
    internal const int MaximumNeeds = 200, MaximumRows = 20000;
    const int MaximumPlans = 5;
    const string ScopeNote="仅基于已加载范围，非全站承诺；按规格需求项覆盖，不按数量足量。数量及有效现货均须电话确认（数量不明记录待确认）；重复规格或宽泛重叠不作库存累加。";
    static readonly System.Text.RegularExpressions.Regex ZeroQuantity=new System.Text.RegularExpressions.Regex(@"^(?:库存[:：]?)?\+?0+(?:[.,]0+)?(?:吨|公吨|千克|公斤|kg|kgs|t|ton|tons|件|支|根|米|m|个|套|箱|包)?$",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    internal static ProcurementResult Build(IList<ProcurementNeed> needs, IEnumerable<StockRow> rows)
    {
        if (needs == null) throw new ArgumentNullException("needs"); if (rows == null) throw new ArgumentNullException("rows");
        if (needs.Count == 0 || needs.Count > MaximumNeeds) throw new ArgumentException("采购需求必须为1至" + MaximumNeeds + "项。", "needs");
        var queries = new List<StockQuery>(); var labels = new List<string>();
        for (int i = 0; i < needs.Count; i++)
        {
            ProcurementNeed need = needs[i]; if (need == null || need.Query == null) throw new ArgumentException("每项采购需求都必须包含查询条件。", "needs");
            // The query is cloned before SpotOnly is forced on, so the caller's queries are left
            // unchanged.
            StockQuery query = Clone(need.Query); query.SpotOnly = true; queries.Add(query);
            // Labels are numbered from 1 in input order. A blank label falls back to Describe.
            string text = string.IsNullOrWhiteSpace(need.Label) ? Describe(queries[i]) : need.Label.Trim(); labels.Add((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ". " + text);
        }
        // Suppliers are keyed by NormalizeCompany, which removes all whitespace and upper-cases,
        // so "abc 钢管" and "ABC钢管" merge.
        Dictionary<string, SupplierCoverage> suppliers = new Dictionary<string, SupplierCoverage>(StringComparer.Ordinal);
        int loadedRows = 0, explicitZero = 0, missingCompany = 0;
        foreach (StockRow source in rows)
        {
            // The count includes rows skipped below, so a 20001st row of any kind throws instead
            // of yielding a truncated plan.
            if (++loadedRows > MaximumRows) throw new ArgumentException("已加载记录超过" + MaximumRows + "条，请缩小查询范围后重新规划；未输出截断方案。", "rows");
            if (source == null || source.类型 != "现") continue;
            // Quantities such as "0吨", "0 吨" or "库存：0.0" are excluded. A blank quantity does not
            // match and is kept.
            if (IsExplicitZero(source.数量)) { explicitZero++; continue; }
            string name = NormalizeCompany(source.商家); if (name.Length == 0) { missingCompany++; continue; }
            // A null 规格 is matched through a copy with an empty spec, but the original row is what
            // gets stored.
            StockRow row = source.规格 == null ? new StockRow { 类型=source.类型, 品种=source.品种, 来源=source.来源, 材质=source.材质, 产地=source.产地, 商家=source.商家, 规格="" } : source;
            List<int> matches = new List<int>(); for (int i = 0; i < queries.Count; i++) if (queries[i].Matches(row)) matches.Add(i); if (matches.Count == 0) continue;
            SupplierCoverage coverage; if (!suppliers.TryGetValue(name, out coverage)) { coverage = new SupplierCoverage { 商家=name, 标记="", 备注="" }; suppliers.Add(name, coverage); }
            // A row matching several needs is stored once but counts toward each of them.
            coverage.Rows.Add(source);
            foreach (int need in matches)
            {
                coverage.Covered.Add(need); List<string> origins; if (!coverage.Origins.TryGetValue(need, out origins)) coverage.Origins.Add(need, origins = new List<string>());
                string origin = string.IsNullOrWhiteSpace(source.产地) ? "未提供" : source.产地.Trim(); if (!origins.Contains(origin)) origins.Add(origin);
            }
        }
        var result = new ProcurementResult();
        // Full coverage first, then more needs covered, then ordinal name. Plan indices below
        // refer to this order.
        result.Suppliers = suppliers.Values.OrderByDescending(s=>s.覆盖种数==queries.Count).ThenByDescending(s=>s.覆盖种数).ThenBy(s=>s.商家,StringComparer.Ordinal).ToList();
        // Above 20 needs only per-supplier coverage is reported and no plans are built. This keeps
        // the uint masks below within bits 0 to 19.
        if (queries.Count > 20)
        {
            HashSet<int> union = new HashSet<int>();
            foreach (SupplierCoverage supplier in result.Suppliers)
            {
                union.UnionWith(supplier.Covered); supplier.覆盖情况 = supplier.覆盖种数 + "个规格有货";
                supplier.规格产地 = string.Join("；", supplier.Covered.OrderBy(i => i).Select(i => labels[i] + "：" + string.Join("、", supplier.Origins[i].ToArray())).ToArray());
                supplier.已覆盖规格 = string.Join("；", supplier.Covered.OrderBy(i=>i).Select(i=>labels[i]).ToArray());
                supplier.缺少规格 = string.Join("；",Enumerable.Range(0,queries.Count).Where(i=>!supplier.Covered.Contains(i)).Select(i=>labels[i]).ToArray()); if (supplier.缺少规格.Length == 0) supplier.缺少规格 = "无";
                supplier.联系电话 = ContactNumbers.ForRows(supplier.Rows);
            }
            result.Summary = "已加载记录" + loadedRows + "条，可用商家" + result.Suppliers.Count + "家，规格需求项覆盖" + union.Count + "/" + queries.Count +
                "。" + ScopeNote;
            return result;
        }
        // Bit i stands for need i. With 3 needs, all is 0b111 (7).
        uint all = (1u << queries.Count) - 1, available = 0;
        List<uint> masks = new List<uint>();
        foreach (SupplierCoverage supplier in result.Suppliers)
        {
            uint mask = 0; foreach (int need in supplier.Covered) mask |= 1u << need; masks.Add(mask); available |= mask;
            supplier.覆盖情况 = supplier.覆盖种数 + "个规格有货";
            supplier.规格产地 = string.Join("；", supplier.Covered.OrderBy(i => i).Select(i => labels[i] + "：" + string.Join("、", supplier.Origins[i].ToArray())).ToArray());
            supplier.已覆盖规格 = Labels(labels, mask); supplier.缺少规格 = Labels(labels, all & ~mask);
            supplier.联系电话 = ContactNumbers.ForRows(supplier.Rows);
        }
        // When any supplier covers everything, only single-supplier plans are listed, up to 5, in
        // supplier order.
        if (masks.Any(m=>m==all)) { for (int i=0;i<masks.Count&&result.Plans.Count<MaximumPlans;i++) if(masks[i]==all) result.Plans.Add(MakePlan(new List<int>{i},result.Suppliers,masks,labels,all,false)); }
        else if (available==0)
        {
            result.Plans.Add(new ProcurementPlan{方案="无可用覆盖",商家组合="无",商家数=0,分配明细="无可分配商家",未覆盖规格=Labels(labels,all),说明=ScopeNote});
        }
        else
        {
            List<List<int>> candidates=new List<List<int>>();HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
            // Greedy runs once with no forced start (start -1) and once forced to begin with each
            // of the first five suppliers. Identical supplier sets are kept once through the
            // sorted index key.
            for(int start=-1;start<Math.Min(MaximumPlans,masks.Count);start++){List<int> chosen=Greedy(masks,available,start);chosen.Sort();string key=string.Join(",",chosen.Select(idx=>idx.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray());if(seen.Add(key))candidates.Add(chosen);}    
            // Fewer suppliers come first, with ties broken by joined names, and at most 5 survive.
            foreach(List<int> chosen in candidates.OrderBy(c=>c.Count).ThenBy(c=>string.Join("、", c.Select(i=>result.Suppliers[i].商家).ToArray()),StringComparer.Ordinal).Take(MaximumPlans))result.Plans.Add(MakePlan(chosen,result.Suppliers,masks,labels,all,true));
        }
        // Numbering is added once every plan exists, e.g. "方案1 · 一家全覆盖".
        for (int index=0;index<result.Plans.Count;index++)result.Plans[index].方案="方案"+(index+1)+" · "+result.Plans[index].方案;
        result.Summary = "已加载记录" + loadedRows + "条，可用商家" + result.Suppliers.Count + "家，规格需求项覆盖" + CountBits(available) + "/" + queries.Count + "；未覆盖规格：" + Labels(labels,all & ~available) + "。排除显式零库存" + explicitZero + "条、缺公司名" + missingCompany + "条。" +
                        ScopeNote + (masks.Any(mask=>mask==all)?"优先列出一家全覆盖方案（最多5个）。":"多起点贪心启发式组合，最多5个方案，不保证最少商家，不声称全局最优。");
        return result;
    }

    /// <summary>
    /// Adds the supplier that covers the most still-uncovered needs, with ties going to the lowest
    /// index, until target is reached or nothing adds more. A backward pass then drops any supplier
    /// whose removal still leaves target covered, so a forced start can itself be pruned.
    /// </summary>
    static List<int> Greedy(List<uint> masks,uint target,int start)
    {
        List<int> chosen=new List<int>();uint covered=0;if(start>=0){chosen.Add(start);covered=masks[start];}
        while(covered!=target&&chosen.Count<MaximumNeeds){int best=-1,gain=0;for(int index=0;index<masks.Count;index++){int g=CountBits(masks[index]&~covered);if(g>gain){gain=g;best=index;}}if(best<0)break;chosen.Add(best);covered|=masks[best];}
        for(int remove=chosen.Count-1;remove>=0;remove--){uint without=0;for(int index=0;index<chosen.Count;index++)if(remove!=index)without|=masks[chosen[index]];if(without==target)chosen.RemoveAt(remove);}return chosen;
    }

    /// <summary>
    /// Each need is credited only to the first supplier in chosen that covers it, so a need covered
    /// twice appears once in 分配明细. Greedy plans arrive sorted by supplier index.
    /// </summary>
    static ProcurementPlan MakePlan(List<int> chosen, List<SupplierCoverage> suppliers, List<uint> masks, List<string> labels, uint all, bool heuristic)
    {
        uint covered = 0; List<string> parts = new List<string>(); ProcurementPlan plan = new ProcurementPlan { 商家数 = chosen.Count };
        foreach (int index in chosen) { covered |= masks[index]; plan.Rows.AddRange(suppliers[index].Rows); }
        foreach (int supplier in chosen)
        {
            List<string> assigned = new List<string>();
            for (int need = 0; need < labels.Count; need++) { int index=chosen.FindIndex(c=>((masks[c]>>need)&1)!=0); if(index>=0&&chosen[index]==supplier)assigned.Add(labels[need]); }
            if (assigned.Count > 0) parts.Add(suppliers[supplier].商家 + "：" + string.Join("、", assigned.ToArray()));
        }
        plan.方案 = covered == all ? (chosen.Count == 1 ? "一家全覆盖" : "组合全覆盖") : "部分覆盖";
        plan.商家组合 = string.Join("、", chosen.Select(i=>suppliers[i].商家).ToArray());
        plan.分配明细 = string.Join("；", parts.ToArray()); plan.未覆盖规格 = Labels(labels, all & ~covered);
        plan.说明 = ScopeNote + (heuristic ? "多起点贪心启发式，不保证最少商家或全局最优；仅在候选方案中优先较少商家。" : "一家覆盖全部规格需求项，未判断数量足量。");
        return plan;
    }

    static string NormalizeCompany(string value) { StringBuilder builder = new StringBuilder(); foreach (char c in value ?? "") if (!char.IsWhiteSpace(c)) builder.Append(c); return builder.ToString().ToUpperInvariant(); }
    /// <summary>
    /// NormalizeCompany is reused here to strip whitespace before matching, so "0 吨" is tested as
    /// "0吨".
    /// </summary>
    static bool IsExplicitZero(string value) { return ZeroQuantity.IsMatch(NormalizeCompany(value)); }
    /// <summary>
    /// Clears the lowest set bit each pass, e.g. 0b1011 takes three passes.
    /// </summary>
    static int CountBits(uint mask) { int count = 0; while(mask!=0){mask&=mask-1;count++;}return count; }
    static string Labels(List<string> labels, uint mask) { List<string> result=new List<string>(); for(int i=0;i<labels.Count;i++)if((mask&(1u<<i))!=0)result.Add(labels[i]); return result.Count==0?"无":string.Join("；",result.ToArray()); }

    /// <summary>
    /// Null text fields become empty strings, which Describe relies on when it reads Length.
    /// </summary>
    internal static StockQuery Clone(StockQuery q) { return new StockQuery { RawSpec=q.RawSpec??"",NormalizedSpec=q.NormalizedSpec??"",Category=q.Category??"",Height=q.Height??"",Width=q.Width??"",Product=q.Product??"",Diameter=q.Diameter??"",Thickness=q.Thickness??"",Material=q.Material??"",Origin=q.Origin??"",Company=q.Company??"",SpotOnly=q.SpotOnly,ProductFallback=q.ProductFallback??"" }; }
    static string Describe(StockQuery query) { string[] parts=new[]{query.Category,query.Product,query.NormalizedSpec.Length>0||query.Category=="方管"?query.FullSpec:query.Diameter.Length==0?"":"外径"+query.Diameter,query.Category=="方管"||query.Thickness.Length==0?"":"壁厚"+query.Thickness,query.Material,query.Origin.Length==0?"":"产地："+query.Origin,query.Company.Length==0?"":"公司："+query.Company }; string text=string.Join(" / ",parts.Where(p=>p.Length>0).ToArray()); return text.Length==0?"任意现货规格":text; }
}
