/*
 * Checks pages and responses from one HTTPS site around a resource-refresh request, throwing
 * InvalidOperationException with a user-facing message whenever markup or data differs from the
 * expected shape. CheckLogin looks for a logout link. RefreshUser or RefreshUrl then extracts
 * exactly one refresh target from the page, and CheckRefreshResponse accepts only a JSON object
 * whose code is 0. DescribeList summarises a list page's structure, and Times collects table cells
 * that read as times or dates. All parsing is regex-based and stateless; Origin is the only shared
 * value.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class Site
{
    internal static readonly Uri Origin = new Uri("https://www.wfggw.cn/");

    internal static Uri SafeUrl(string value)
    {
        // Entities are decoded first, and relative values resolve against Origin, so "/User/x"
        // becomes an https URL on Origin's host; absolute URLs keep their own host and are judged
        // by the check below.
        Uri url = new Uri(Origin, WebUtility.HtmlDecode(value));
        if (url.Scheme != "https" || url.Host != Origin.Host || url.Port != 443 || url.UserInfo.Length != 0 || url.Fragment.Length != 0)
            throw new InvalidOperationException("网站链接不是本站 HTTPS 地址，已停止。");
        return url;
    }

    internal static void CheckLogin(string html)
    {
        // The href may be root-relative or absolute on the site host, with an optional trailing
        // slash and query string.
        if (!Regex.IsMatch(html, @"<a\b[^>]*\bhref\s*=\s*[""'](?:https://www\.wfggw\.cn)?/User/LogOut/?(?:\?[^""']*)?[""']", RegexOptions.IgnoreCase))
            throw new InvalidOperationException("登录失败或已失效，请检查账号密码后重新开始。验证码或额外验证暂不支持。");
    }

    internal static string RefreshUser(string html)
    {
        MatchCollection buttons = Regex.Matches(html, @"<a\b[^>]*\bonclick\s*=\s*[""']RefreshRes\(\);?[""'][^>]*>\s*一键刷新资源\s*</a>", RegexOptions.IgnoreCase);
        // Zero or several matching buttons both stop the process before any request is built.
        if (buttons.Count != 1) throw new InvalidOperationException("未找到已适配的唯一刷新按钮，没有发送请求。");
        MatchCollection scripts = Regex.Matches(html, @"<script\b[^>]*>(?<body>.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        List<string> users = new List<string>();
        foreach (Match script in scripts)
        {
            // The ajax options must appear as url, data, cache, type in that order; the User value
            // is 1 to 1024 characters of letters, digits and _+/=-.
            Match function = Regex.Match(script.Groups["body"].Value, @"function\s+RefreshRes\s*\(\s*\)\s*\{.*?\$\.ajax\s*\(\s*\{\s*url\s*:\s*[""']/User/RefreshUserRes[""']\s*,\s*data\s*:\s*\{\s*User\s*:\s*['""](?<user>[A-Za-z0-9_+/=\-]{1,1024})['""]\s*\}\s*,\s*cache\s*:\s*false\s*,\s*type\s*:\s*['""]post['""]", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (function.Success) users.Add(function.Groups["user"].Value);
        }
        // Exactly one script block across the page must match; a duplicate definition also stops.
        if (users.Count != 1) throw new InvalidOperationException("刷新脚本与已确认格式不同，没有发送请求。");
        return users[0];
    }

    internal static void CheckRefreshResponse(string text)
    {
        Dictionary<string, object> data = null;
        // Valid JSON that is not an object, such as an array, becomes null through the cast and
        // fails the check below.
        try { data = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; }
        catch (ArgumentException) { throw new InvalidOperationException("刷新返回非预期数据，结果无法确认，不重复发送。"); }
        object code;
        // The code is compared as text, so both 0 and "0" pass; a missing or any other code
        // throws.
        if (data == null || !data.TryGetValue("code", out code) || Convert.ToString(code) != "0")
            throw new InvalidOperationException("网站未明确接受刷新，已停止，不重复发送；请到官网核对会员及刷新限制。");
    }

    internal static Uri RefreshUrl(string html)
    {
        List<Uri> candidates = new List<Uri>();
        foreach (Match anchor in Regex.Matches(html, @"<a\b(?<attrs>[^>]*)>(?<text>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            // Inner tags are stripped and entities decoded before the label is compared.
            string label = WebUtility.HtmlDecode(Regex.Replace(anchor.Groups["text"].Value, @"<[^>]+>", "")).Trim();
            if (label != "一键刷新资源") continue;
            string attrs = anchor.Groups["attrs"].Value;
            // A scripted button aborts the whole search instead of being skipped.
            if (Regex.IsMatch(attrs, @"\bonclick\s*=", RegexOptions.IgnoreCase)) throw new InvalidOperationException("网站刷新按钮使用 JavaScript，当前程序尚未适配；没有发送刷新请求。");
            Match href = Regex.Match(attrs, @"\bhref\s*=\s*[""'](?<url>[^""']+)[""']", RegexOptions.IgnoreCase);
            if (!href.Success) throw new InvalidOperationException("无法读取刷新链接，没有发送刷新请求。");
            Uri url = SafeUrl(href.Groups["url"].Value);
            // The path must be one segment under /User/ containing Refresh, with no clear, del,
            // remove or logout anywhere; "/User/RefreshUserRes" passes, "/User/DelRefresh" fails.
            if (!Regex.IsMatch(url.AbsolutePath, @"^/User/[^/]*Refresh[^/]*$", RegexOptions.IgnoreCase) || Regex.IsMatch(url.AbsolutePath, @"clear|del|remove|logout", RegexOptions.IgnoreCase))
                throw new InvalidOperationException("实际刷新接口尚未适配，没有发送请求。请将此提示提供给开发者。");
            candidates.Add(url);
        }
        if (candidates.Count != 1) throw new InvalidOperationException("没有找到唯一的刷新入口，已停止。");
        return candidates[0];
    }

    internal static string DescribeList(string html)
    {
        Match t = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        string title = WebUtility.HtmlDecode(Regex.Replace(t.Groups[1].Value, @"<[^>]+>", "")).Trim();
        // Keeps only letters, digits, whitespace, hyphens, dashes and parentheses.
        title = Regex.Replace(title, @"[^\p{L}\p{N}\s\-—（）()]", "");
        if (title.Length > 80) title = title.Substring(0, 80);
        string shape = Regex.Replace(html, @"<(script|style)\b[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        shape = Regex.Replace(shape, @"<!--.*?-->", "", RegexOptions.Singleline);
        // Drops attributes, so "<td class=x>" becomes "<td>".
        shape = Regex.Replace(shape, @"<\s*(/?)\s*([a-z][a-z0-9]*)\b[^>]*>", "<$1$2>", RegexOptions.IgnoreCase);
        List<string> timePrimitives = new List<string>();
        foreach (Match textMatch in Regex.Matches(shape, @">(?<text>[^<>]*)<"))
        {
            string text = WebUtility.HtmlDecode(textMatch.Groups["text"].Value);
            // Matches a clock like "9:05" or a date like "2024-3-1" or "3/1" that is not next to
            // other digits.
            if (!Regex.IsMatch(text, @"(?<!\d)(?:(?:[01]?\d|2[0-3]):[0-5]\d|(?:\d{4}[-/])?\d{1,2}[-/]\d{1,2})(?!\d)"))
                continue;
            // The window starts 45 characters before the text run and spans at most 150
            // characters, clipped at the end of the string.
            int start = Math.Max(0, textMatch.Index - 45);
            string nearby = shape.Substring(start, Math.Min(150, shape.Length - start));
            // Each text run keeps only its first time or date, or becomes an ellipsis, leaving the
            // tag skeleton visible.
            nearby = Regex.Replace(nearby, @"(?<=>)[^<>]+(?=<)", m =>
            {
                Match time = Regex.Match(WebUtility.HtmlDecode(m.Value), @"(?<!\d)(?:(?:[01]?\d|2[0-3]):[0-5]\d(?::[0-5]\d)?|(?:\d{4}[-/])?\d{1,2}[-/]\d{1,2})(?!\d)");
                return time.Success ? time.Value : "…";
            });
            // Trimming to the first '<' and last '>' removes text cut off at the window edges.
            int open = nearby.IndexOf('<');
            int close = nearby.LastIndexOf('>');
            if (open >= 0 && close > open)
                timePrimitives.Add(nearby.Substring(open, close - open + 1));
            if (timePrimitives.Count == 3) break;
        }
        // The tag counts run on the raw html, so tags inside scripts and comments are counted too.
        return "页面标题=" + title + "；td数量=" + Regex.Matches(html, @"<td\b", RegexOptions.IgnoreCase).Count + "；th数量=" + Regex.Matches(html, @"<th\b", RegexOptions.IgnoreCase).Count + "；tr数量=" + Regex.Matches(html, @"<tr\b", RegexOptions.IgnoreCase).Count + "；时间结构=" + (timePrimitives.Count == 0 ? "未发现文本时间" : string.Join(" / ", timePrimitives.ToArray()));
    }

    internal static string Times(string html)
    {
        List<string> values = new List<string>();
        // The backreference pairs each closing tag with its opening name; a nested cell of the
        // same tag ends at the first close.
        foreach (Match cell in Regex.Matches(html, @"<(?<tag>td|th)\b[^>]*>(?<value>.*?)</\k<tag>\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            string contents = Regex.Replace(cell.Groups["value"].Value, @"<(script|style)\b[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string value = WebUtility.HtmlDecode(Regex.Replace(contents, "<[^>]+>", "")).Trim();
            // The whole cell must be a clock, optionally preceded by a full date: "2024-05-01
            // 08:30" and "8:30:15" pass, "08:30 am" does not.
            Match fullDate = Regex.Match(value, @"^(?:(?<date>\d{4}[-/]\d{1,2}[-/]\d{1,2})\s+)?(?<clock>(?:[01]?\d|2[0-3]):[0-5]\d(?::[0-5]\d)?)$");
            Match monthDay = Regex.Match(value, @"^(?<month>\d{1,2})-(?<day>\d{1,2})$");
            bool validMonthDay = false;
            if (monthDay.Success)
            {
                int month = int.Parse(monthDay.Groups["month"].Value), day = int.Parse(monthDay.Groups["day"].Value);
                // Leap year 2000 lets "2-29" pass, while "2-30" and "13-1" are rejected; only the
                // hyphen form is checked.
                validMonthDay = month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(2000, month);
            }
            if (fullDate.Success || validMonthDay) values.Add(value);
        }
        if (values.Count == 0) throw new InvalidOperationException("无法识别资源列表的时间单元格（已支持 td/th、月日日期、嵌套标签、空白及日期加时间）。已停止，请先核对官网资源时间；不会自动重发刷新请求。");
        // Values are joined with "|" in document order.
        return string.Join("|", values.ToArray());
    }
}
