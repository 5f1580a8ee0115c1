/*
 * Holds the mutable paging state of one stock search, tied to a session and the client used for
 * it. Query prefers the fallback query, then the request query, then the need's own query. Valid
 * becomes false once the session is unavailable or holds a different client. ProgressStatus and
 * FriendlyReason turn the flags into text in a fixed order of precedence. SearchResponseException
 * builds a diagnostic message from an unparseable HTML response without keeping any of its
 * content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal sealed class StockSearchCursor
{
    internal SearchSession Session; internal IRefreshClient Client; internal ProcurementNeed Need;
    internal StockQuery RequestQuery; internal StockQuery FallbackQuery;
    /// <summary>
    /// Need has to be non-null whenever both override queries are null.
    /// </summary>
    internal StockQuery Query { get { return FallbackQuery ?? RequestQuery ?? Need.Query; } }
    internal bool More = true; internal int Page; internal int Returned; internal int Matched;
    internal readonly HashSet<string> Visited = new HashSet<string>(StringComparer.Ordinal);
    internal readonly HashSet<string> Fingerprints = new HashSet<string>(StringComparer.Ordinal);
    internal bool InProgress; internal string StoppedBySource; internal Uri FirstNext;
    internal bool Invalid; internal string Error; internal long? Total; internal int? Size;
    /// <summary>
    /// Complete depends on Valid, so Session has to be set before Complete, ProgressStatus or
    /// FriendlyReason is read.
    /// </summary>
    internal bool Complete { get { return Valid && !More && Error == null && StoppedBySource == null; } }
    internal bool Valid { get { return !Invalid && Session.IsAvailable && ReferenceEquals(Client, Session.Client); } }
    internal string ProgressStatus
    {
        get
        {
            // Precedence runs invalid, then error, then source stop, then done. A source stop at
            // Page 0 therefore reads as not queried, while after some pages it reads as partially
            // loaded.
            if (!Valid) return "来源失效";
            if (Error != null) return "失败";
            if (StoppedBySource != null) return Page > 0 ? "已加载部分" : "未查询（本站停止）";
            if (Complete) return "已完成";
            if (InProgress) return "查询中";
            if (Page <= 0) return "未开始";
            return "已加载部分";
        }
    }
    internal string FriendlyReason
    {
        get
        {
            if (!Valid) return "登录已切换或失效，该来源结果不再参与配货。";
            if (StoppedBySource != null) return StoppedBySource;
            // This prefix is the same one that the rate-limit message in
            // SearchResponseException.Describe starts with, so that case gets its own advice.
            if (Error != null) return Error.StartsWith("官网提示访问频率限制", StringComparison.Ordinal)
                ? "官网提示频率限制，本站停止；请稍后手动查询，不自动重试。"
                : "本项查询失败，未查完不代表无货；请核对官网状态与权限。";
            if (!Complete) return Page > 0 ? "仅已加载范围，尚未取完分页。" : "等待查询；未查询不代表无货。";
            return "已取完本项返回分页；库存数量仍须确认。";
        }
    }
    internal readonly Dictionary<string,int> FilteredReasons = new Dictionary<string,int>();
}
internal sealed class SearchResponseException : InvalidOperationException
{
    internal SearchResponseException(string html) : base(Describe(html)) { }
    private static string Describe(string html)
    {
        // The row count goes only into the message. The character class accepts either single or
        // double quotes around "list".
        int rows = System.Text.RegularExpressions.Regex.Matches(html, "<tr\\b[^>]*\\bclass\\s*=\\s*['\"']list['\"'][^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Count;
        // The title's text is never recorded; only whether a title is present or missing.
        string title = System.Text.RegularExpressions.Regex.IsMatch(html, "<title\\b[^>]*>.*?</title\\s*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline) ? "存在（内容不记录）" : "缺失";
        bool rateLimited = System.Text.RegularExpressions.Regex.IsMatch(html, "频繁|稍后再|访问限制|请求过快|访问太快", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        string cause = rateLimited
            ? "官网提示访问频率限制，已停止本次查询；保留已加载结果，请稍后手动重新查询。"
            : "账号已独立核验有效，但搜索响应无法解析；该站查询已停止，保留已加载结果。";
        // The message carries the HTML length, the count of list rows, whether a title was present
        // and the rate-limit flag, so a failed response can be diagnosed without the page itself.
        return cause + "不自动重试。查询不完整，不代表无货，也未确认搜索会员权限。HTML长度=" + html.Length + "；tr.list数量=" + rows + "；标题=" + title + "；频率限制提示=" + (rateLimited ? "是" : "否（未确认其他响应原因）") + "。";
    }
}
