/*
 * Turns a search-results HTML page into stock rows and finds its next-page link. Whenever the page
 * shows a login redirect, an unexpected structure or unclear pagination, it throws
 * InvalidOperationException instead of guessing. Parse checks for login first, then reads each
 * table row whose class is list. Each such row must have exactly ten cells and a data-json
 * attribute, and becomes a StockRow built from cell text, decoded company fields and a checked
 * home link. NextUrl looks at anchors, spans and buttons labelled as the next page and accepts
 * only one distinct enabled target on the search path.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class StockParser
{
    /// <summary>
    /// Tags become spaces before entity decoding, so adjacent cells stay apart and decoded angle
    /// brackets are not stripped as tags; whitespace runs then collapse, e.g.
    /// "&lt;b&gt;1&lt;/b&gt;&lt;i&gt;2&lt;/i&gt;" gives "1 2".
    /// </summary>
    internal static string Text(string html)
    {
        return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, @"<[^>]+>", " ")), @"\s+", " ").Trim();
    }

    /// <summary>
    /// True for a form whose action contains /User/Login, or for any password input, matched
    /// case-insensitively across line breaks.
    /// </summary>
    internal static bool HasLoginControls(string html)
    {
        return Regex.IsMatch(html, @"<form\b[^>]*action\s*=\s*['""][^'""]*/User/Login|<input\b[^>]*type\s*=\s*['""]password['""]",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>
    /// Covers assignments to location or location.href, location.replace calls and meta refresh
    /// tags that target /User/Login; the lazy [^;]*? keeps a script match inside one statement.
    /// </summary>
    internal static bool HasLoginRedirect(string html)
    {
        return Regex.IsMatch(html,
            @"(?:location(?:\.href)?\s*=|location\.replace\s*\()[^;]*?/User/Login|<meta\b[^>]*http-equiv\s*=\s*['""]refresh['""][^>]*?/User/Login",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>
    /// verifiedAccountPage matters only when the page has login controls; it goes to
    /// Site.CheckLogin before any row is read.
    /// </summary>
    internal static List<StockRow> Parse(string html, string verifiedAccountPage = null)
    {
        // Runs before anything else, so a redirecting page throws even if it also contains rows.
        if (HasLoginRedirect(html)) throw new InvalidOperationException("搜索返回登录跳转，已停止，请重新登录并核对权限。");
        bool hasLoginControls = HasLoginControls(html);
        if (hasLoginControls)
        {
            // 页面含登录控件时，必须先用独立 account 页面确认用户处于登录状态。
            if (verifiedAccountPage == null) throw new InvalidOperationException("搜索页面含登录控件，尚未确认登录状态。");
            Site.CheckLogin(verifiedAccountPage);
        }
        // Recorded up front; it can only allow an empty result and never hides rows that were
        // found.
        bool legitimateNoResults = NoResultPage(html);
        // 线上模板的 th 标签缺少空格；在解析前修正，避免单元格残留 HTML。
        html = Regex.Replace(html, @"<thclass\s*=", "<th class=", RegexOptions.IgnoreCase);
        var rows = new List<StockRow>();
        // Only tr elements whose class attribute is exactly list count as stock rows, so header
        // and other rows are ignored.
        foreach (Match m in Regex.Matches(html, @"<tr\b[^>]*\bclass\s*=\s*['""]list['""][^>]*>" +
                    @"(?<body>.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            // td and th cells both count, in document order; the fixed indexes used below rely on
            // exactly ten cells, so any other count throws rather than shifting values into wrong
            // fields.
            var td = Regex.Matches(m.Groups["body"].Value, @"<(?:td|th)\b[^>]*>(?<body>.*?)</(?:td|th)\s*>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (td.Count != 10) throw new InvalidOperationException("官网结果列结构变化，已停止，未将未知列当作货源。");
            // Searched in the whole row markup including the tr tag, single-quoted only, and
            // HTML-decoded before the JSON parse.
            var dataJson = Regex.Match(m.Value, @"\bdata-json\s*=\s*'(?<json>[^']*)'",
                RegexOptions.IgnoreCase);
            if (!dataJson.Success) throw new InvalidOperationException("商家资料结构变化。");
            var company = ParseCompanyData(WebUtility.HtmlDecode(dataJson.Groups["json"].Value));
            // The link in the eighth cell goes through Site.SafeUrl and must sit under
            // /Company/Resources/, otherwise the whole page is rejected.
            var homeLink = Regex.Match(td[7].Value, @"\bhref\s*=\s*['""](?<url>[^'""]+)['""]",
                RegexOptions.IgnoreCase);
            var home = Site.SafeUrl(homeLink.Groups["url"].Value);
            if (!home.AbsolutePath.StartsWith("/Company/Resources/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("商家链接不是预期的官网货源页。");
            rows.Add(new StockRow { 来源="聊城钢管现货网", 类型=Text(td[0].Groups["body"].Value),
                品种=Text(td[1].Groups["body"].Value), 产地=Text(td[2].Groups["body"].Value),
                规格=Text(td[3].Groups["body"].Value), 材质=Text(td[4].Groups["body"].Value),
                数量=Text(td[5].Groups["body"].Value), 价格=Text(td[6].Groups["body"].Value),
                商家=Value(company, "i"), 电话=Value(company, "l"), 手机=Value(company, "h"),
                更新时间=Text(td[9].Groups["body"].Value), 商家网页=home.AbsoluteUri });
        }
        // An empty list is returned only for a genuine zero-page result; otherwise an empty page
        // throws with a reason chosen in this order: login controls, no search-results text,
        // unknown structure.
        if (rows.Count == 0 && legitimateNoResults) return rows;
        if (rows.Count == 0 && hasLoginControls) throw new InvalidOperationException("搜索页面含登录控件且无可验证货源，请核对登录和会员权限。");
        if (rows.Count == 0 && !html.Contains("搜索结果")) throw new InvalidOperationException("未取得搜索结果页，可能需要登录或会员权限。");
        if (rows.Count == 0) throw new InvalidOperationException("官网结果行结构变化，已停止，未将空页当作无货。");
        return rows;
    }

    internal static bool NoResultPage(string html)
    {
        // Matches a pager of the form current / 0 pages with an ASCII or full-width colon, e.g.
        // 页次：1/0页; null is read as empty and gives false.
        return Regex.IsMatch(html ?? "", @"页次\s*[:：]\s*\d+\s*/\s*0\s*页");
    }

    internal static Dictionary<string, object> ParseCompanyData(string json)
    {
        // 转义只属于 JSON 字符串内部，所以这里逐字符追踪字符串状态。非法转义改写为反斜杠字面量，
        // 避免单行损坏拖垮整个商家列表。
        var cleaned = new StringBuilder();
        bool inString = false;
        for (int i = 0; i < json.Length; i++)
        {
            char ch = json[i];
            if (ch == '\\' && inString)
            {
                bool valid = i + 1 < json.Length && "\"\\/bfnrt".IndexOf(json[i + 1]) >= 0;
                if (i + 1 < json.Length && json[i + 1] == 'u')
                    valid = i + 5 < json.Length &&
                        Regex.IsMatch(json.Substring(i + 2, 4), "^[0-9a-fA-F]{4}$");
                cleaned.Append('\\');
                // Consuming the escaped character here keeps an escaped quote from toggling
                // inString.
                if (valid) cleaned.Append(json[++i]);
                else cleaned.Append('\\');
            }
            else
            {
                if (ch == '"') inString = !inString;
                cleaned.Append(ch);
            }
        }
        try
        {
            // Any top-level value other than an object yields null after the cast and throws;
            // syntax errors surface as ArgumentException and are rethrown without the raw text.
            var value = new JavaScriptSerializer().DeserializeObject(cleaned.ToString())
                as Dictionary<string, object>;
            if (value == null) throw new InvalidOperationException("商家资料不是预期对象，查询不完整。");
            return value;
        }
        catch (ArgumentException)
        {
            throw new InvalidOperationException("商家资料格式无法解析，查询不完整；未输出原始资料。");
        }
    }

    /// <summary>
    /// Gives an empty string for a null dictionary, a missing key or a JSON null; numbers are
    /// turned into text by Convert.ToString.
    /// </summary>
    static string Value(Dictionary<string, object> data, string key)
    {
        object value;
        return data == null || !data.TryGetValue(key, out value) ? "" : Convert.ToString(value);
    }

    /// <summary>
    /// Returns null when no usable next link exists, and throws when a next-page control exists but
    /// cannot be followed, rather than ending the query early.
    /// </summary>
    internal static Uri NextUrl(string html, Uri current)
    {
        // 无结果页不再寻找下一页入口。
        if (NoResultPage(html)) return null;
        // The \k<tag> backreference makes the closing tag match the opening one.
        const string ANCHOR = @"<(?<tag>a|span|button)\b(?<attrs>[^>]*)>(?<body>.*?)</\k<tag>\s*>";
        Uri next = null;
        foreach (Match m in Regex.Matches(html, ANCHOR, RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            if (Text(m.Groups["body"].Value).Replace(" ", "") != "下一页") continue;
            string attrs = m.Groups["attrs"].Value;
            // Disabled means a disabled class token, aria-disabled="true" or a bare disabled
            // attribute.
            bool disabled = Regex.IsMatch(attrs, @"\b(?:class\s*=\s*['""][^'""]*\bdisabled\b|aria-disabled\s*=\s*['""]true['""]|disabled(?:\s|=|$))",
                RegexOptions.IgnoreCase);
            if (disabled) continue;
            // A span is skipped as a plain label unless it has onclick or wraps an anchor, which
            // this code cannot follow.
            if (m.Groups["tag"].Value.Equals("span", StringComparison.OrdinalIgnoreCase))
            {
                if (Regex.IsMatch(attrs, @"\bonclick\s*=", RegexOptions.IgnoreCase) ||
                    Regex.IsMatch(m.Groups["body"].Value, @"<a\b", RegexOptions.IgnoreCase))
                    throw new InvalidOperationException("发现未适配的下一页入口，查询不完整。");
                continue;
            }
            var hrefMatch = Regex.Match(attrs, @"\bhref\s*=\s*['""](?<url>[^'""]*)['""]",
                RegexOptions.IgnoreCase);
            var raw = WebUtility.HtmlDecode(hrefMatch.Groups["url"].Value).Trim();
            // An inert javascript href with no onclick is skipped as a placeholder; with onclick,
            // or any other javascript:, empty or fragment href, the entry is rejected.
            bool inactiveJavascript = Regex.IsMatch(raw,
                @"^javascript:\s*(?:void\s*\(\s*0\s*\)|;)\s*;?$", RegexOptions.IgnoreCase);
            if (inactiveJavascript && !Regex.IsMatch(attrs, @"\bonclick\s*=", RegexOptions.IgnoreCase)) continue;
            if (!hrefMatch.Success || raw.Length == 0 || raw.StartsWith("#") ||
                raw.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("发现无法识别的下一页入口，查询不完整。");
            // Relative hrefs resolve against current, e.g. "?page=3" on /Resources/Search?page=2
            // gives /Resources/Search?page=3; the path must equal /Resources/Search exactly.
            var url = Site.SafeUrl(new Uri(current, raw).AbsoluteUri);
            if (url.AbsolutePath != "/Resources/Search")
                throw new InvalidOperationException("官网下一页链接不是预期搜索页。");
            // Several links to the same URL, such as top and bottom pagers, are accepted;
            // differing targets throw.
            if (next != null && next != url) throw new InvalidOperationException("下一页链接不唯一，查询不完整。");
            next = url;
        }
        return next;
    }

    internal static bool HasNext(string html)
    {
        // Any base on the search path works here, since only whether a link exists matters.
        return NextUrl(html, new Uri(Site.Origin, "/Resources/Search")) != null;
    }
}
