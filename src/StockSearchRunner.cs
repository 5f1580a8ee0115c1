/*
 * Runs paged stock searches for a set of cursors, with one async worker per distinct session. Each
 * worker makes repeated passes over its cursors, fetching one page per eligible cursor per pass,
 * until no cursor can continue or the token is cancelled. Every fetch goes through the session's
 * Use method and a per-source branch that checks pagination consistency before the page is
 * committed to the cursor and reported through committed. Failures are reported through failed and
 * can stop sibling cursors of the same session. ContactNumbers merges phone strings from rows, and
 * StockPage carries one fetched page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Script.Serialization;

internal static class StockSearchRunner
{
    /// <summary>
    /// Grouping by Session means cursors sharing a session are fetched one after another by a
    /// single worker, while different sessions run concurrently. More than three groups throws
    /// before any work starts, and the returned task completes when every worker has finished.
    /// </summary>
    internal static Task Run(IEnumerable<StockSearchCursor> cursors,
        CancellationToken token, Action<StockSearchCursor, StockPage> committed,
        Action<StockSearchCursor, string> failed, Action<StockSearchCursor> changed = null)
    {
        var groups = cursors.GroupBy(x => x.Session).ToArray();
        if (groups.Length > 3)
            throw new InvalidOperationException("最多支持三个查询来源。");
        return Task.WhenAll(groups.Select(x => Worker(x.ToArray(), token,
            committed, failed, changed)).ToArray());
    }

    private static async Task Worker(StockSearchCursor[] cursors,
        CancellationToken token, Action<StockSearchCursor, StockPage> committed,
        Action<StockSearchCursor, string> failed, Action<StockSearchCursor> changed = null)
    {
        // A pass in which every cursor is skipped ends the loop, because the same four conditions
        // are checked again inside the pass.
        while (!token.IsCancellationRequested && cursors.Any(x => x.Valid && x.More &&
            x.Error == null && x.StoppedBySource == null))
        {
            // Ordering by Page puts the cursor with the fewest committed pages first, so cursors
            // sharing a session advance roughly together.
            foreach (var cursor in cursors.OrderBy(x => x.Page))
            {
                // The closure captures this cursor and is handed to Session.Use, which supplies
                // the client and operation token. Every consistency problem it finds throws, and
                // the worker's catch blocks below turn that into an error on the cursor.
                Func<IRefreshClient, CancellationToken, Task<Response>> fetch =
                    async (client, operationToken) =>
                    {
                        // The session must hand back the same client object the cursor was started
                        // with.
                        if (!ReferenceEquals(client, cursor.Client))
                            throw new InvalidOperationException("来源登录已切换。");
                        // Page counts committed pages, so a cursor that already holds 10000 pages
                        // cannot fetch another.
                        if (cursor.Page >= 10000)
                            throw new InvalidOperationException("达到10000页安全上限，查询不完整。");
                        var response = new Response();
                        var number = cursor.Page + 1;
                        if (cursor.Session.Key == "wfggw")
                        {
                            // The first page is built from the query; later pages follow the next
                            // link recorded from the previous committed page.
                            response.Url = number == 1 ? cursor.Query.Url(1) : cursor.FirstNext;
                            if (response.Url == null)
                                throw new InvalidOperationException("没有已确认的下一页链接。");
                            response.Url = Site.SafeUrl(response.Url.AbsoluteUri);
                            if (response.Url.AbsolutePath != "/Resources/Search")
                                throw new InvalidOperationException("下一页不是官网搜索路径。");
                            // Visited holds the absolute URIs of committed pages, so revisiting
                            // one means the pagination links form a loop.
                            if (cursor.Visited.Contains(response.Url.AbsoluteUri))
                                throw new InvalidOperationException("分页链接循环，查询不完整。");
                            string html = await ((SiteClient)client).Request(
                                response.Url, null, null, operationToken);
                            if (StockParser.HasLoginRedirect(html))
                                throw new InvalidOperationException("搜索返回登录跳转，已停止，请重新登录并核对权限。");
                            string auth = null;
                            // When the page shows login controls, the /User/D page is fetched and
                            // checked, and its text is passed to the parser as well.
                            if (StockParser.HasLoginControls(html))
                            {
                                auth = await ((SiteClient)client).Request(new Uri(Site.Origin, "/User/D"),
                                    null, null, operationToken);
                                Site.CheckLogin(auth);
                            }
                            List<StockRow> rows = null;
                            bool parseFailed = false;
                            try { rows = StockParser.Parse(html, auth); }
                            catch (InvalidOperationException) { parseFailed = true; }
                            // On a parse failure the login page is fetched if it was not already,
                            // and CheckLogin runs on it before SearchResponseException is raised.
                            // Only that exception type triggers the group-wide stop in the worker.
                            if (parseFailed)
                            {
                                if (auth == null)
                                {
                                    auth = await ((SiteClient)client).Request(new Uri(Site.Origin, "/User/D"),
                                        null, null, operationToken);
                                }
                                Site.CheckLogin(auth);
                                throw new SearchResponseException(html);
                            }
                            response.Next = StockParser.NextUrl(html, response.Url);
                            // A next link that equals the current URL or points to an already
                            // visited page counts as a loop.
                            if (response.Next != null && (response.Next == response.Url ||
                                cursor.Visited.Contains(response.Next.AbsoluteUri)))
                                throw new InvalidOperationException("分页链接循环，查询不完整。");
                            // This branch sets neither Total nor Size on the page.
                            response.Page = new StockPage { Rows = rows,
                                HasNext = response.Next != null };
                        }
                        else if (cursor.Session.Key == "dqz")
                        {
                            response.Page = await ((DqzClient)client).Search(cursor.Query,
                                number, operationToken);
                            // Total recorded from the previous page must still match, otherwise
                            // the result set changed while paging.
                            if (cursor.Total != null && cursor.Total != response.Page.Total)
                                throw new InvalidOperationException("大邱庄库存总数变化，查询不完整，请手动重新查询。");
                        }
                        else
                        {
                            response.Page = await MysspStockSearch.Search((MysspClient)client,
                                cursor.Query, number, operationToken);
                            if ((cursor.Size != null && cursor.Size != response.Page.Size) ||
                                (cursor.Total != null && cursor.Total != response.Page.Total))
                                throw new InvalidOperationException("第二站分页大小或总数变化，查询不完整，请重新查询。");
                            // Worked example: with Size 20, Total 45 and Returned 40, expected is
                            // min(20, max(0, 5)) = 5; with Returned 0 it is 20. Size and Total are
                            // read with .Value, so this source's pages must carry both.
                            long expected = Math.Min(response.Page.Size.Value,
                                Math.Max(0L, response.Page.Total.Value - cursor.Returned));
                            if (response.Page.Rows.Count != expected)
                                throw new InvalidOperationException("第二站返回数量与分页总数不一致，可能存在分页截断，查询不完整。");
                        }
                        // The fingerprint is the Base64 SHA-256 of the rows' JSON. A page whose
                        // rows serialize identically to an already committed page is treated as a
                        // repeat. MaxJsonLength is raised so large pages serialize without hitting
                        // the serializer's length limit.
                        using (var sha = SHA256.Create()) response.Fingerprint = Convert.ToBase64String(
                            sha.ComputeHash(Encoding.UTF8.GetBytes(new JavaScriptSerializer {
                                MaxJsonLength = int.MaxValue }.Serialize(response.Page.Rows))));
                        // A page that claims more results but has no rows is rejected, and so is a
                        // non-empty page repeating earlier content.
                        if ((response.Page.HasNext && response.Page.Rows.Count == 0) ||
                            (response.Page.Rows.Count > 0 && cursor.Fingerprints.Contains(response.Fingerprint)))
                            throw new InvalidOperationException("分页为空或重复，查询不完整。");
                        if (number == 10000 && response.Page.HasNext)
                            throw new InvalidOperationException("达到10000页安全上限，查询不完整。");
                        return response;
                    };
                // This check happens after the closure is built, and the eligibility test is
                // repeated because a sibling's failure earlier in the same pass may already have
                // stopped this cursor.
                if (token.IsCancellationRequested) return;
                if (!cursor.Valid || !cursor.More || cursor.Error != null || cursor.StoppedBySource != null)
                    continue;
                // InProgress stays true for the whole fetch and is reset in the finally block,
                // with changed invoked on both transitions.
                cursor.InProgress = true;
                if (changed != null) changed(cursor);
                Response response;
                try
                {
                    try
                    {
                        response = await cursor.Session.Use(fetch, token);
                    }
                    catch (SearchResponseException ex)
                    {
                        // A response exception stops every cursor in this group that still has
                        // more pages and was not already stopped. Cursors that already carry their
                        // own error are left alone, except the failing one. Each affected cursor
                        // is reported once, and then the worker ends.
                        cursor.Error = ex.Message;
                        foreach (var other in cursors.Where(x => x.More && x.StoppedBySource == null &&
                            (x == cursor || x.Error == null)))
                        {
                            if (other != cursor)
                                other.StoppedBySource = "本站因另一规格响应异常而停止，未查完不代表无货；不自动重试。";
                            other.More = false;
                            other.FirstNext = null;
                            failed(other, other == cursor ? cursor.Error : other.StoppedBySource);
                        }
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation of the outer token ends the worker silently. Any other
                        // cancellation is treated as a timeout of this cursor: a public session
                        // also stops the siblings, while a non-public one lets the pass move on to
                        // the next cursor.
                        if (token.IsCancellationRequested) return;
                        cursor.Error = "请求取消或超时";
                        cursor.More = false;
                        failed(cursor, cursor.Error);
                        if (cursor.Session.IsPublic)
                        {
                            foreach (var other in cursors.Where(x => x != cursor && x.More && x.Error == null))
                            {
                                other.More = false;
                                other.StoppedBySource = "公开平台请求超时，本站停止，不自动重试；未查完不代表无货。";
                                failed(other, other.StoppedBySource);
                            }
                            return;
                        }
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Same handling as a timeout: the cursor's own error is recorded, and
                        // siblings are stopped only for a public session.
                        cursor.Error = ex.Message;
                        cursor.More = false;
                        failed(cursor, cursor.Error);
                        if (cursor.Session.IsPublic)
                        {
                            foreach (var other in cursors.Where(x => x != cursor && x.More && x.Error == null))
                            {
                                other.More = false;
                                other.StoppedBySource = "公开平台查询异常，本站停止，不自动重试；未查完不代表无货。";
                                failed(other, other.StoppedBySource);
                            }
                            return;
                        }
                        continue;
                    }
                }
                finally
                {
                    cursor.InProgress = false;
                    if (changed != null) changed(cursor);
                }
                if (token.IsCancellationRequested)
                    return;
                // A cursor invalidated during the fetch discards the page without advancing Page
                // or touching counters.
                if (!cursor.Valid)
                {
                    cursor.More = false;
                    failed(cursor, "来源登录已切换或失效，结果已丢弃。");
                    continue;
                }
                // All cursor state is updated before committed is called, so the callback sees the
                // counters and flags already reflecting this page.
                cursor.Page++;
                cursor.FirstNext = response.Next;
                cursor.More = response.Page.HasNext;
                // A page reporting a source limit is still committed; the cursor stops only
                // because StoppedBySource is now non-null.
                if (response.Page.SourceLimit != null)
                {
                    cursor.StoppedBySource = response.Page.SourceLimit;
                    failed(cursor, cursor.StoppedBySource);
                }
                foreach (var row in response.Page.Rows)
                {
                    // Each row is either counted as matched or tallied under the reason
                    // MismatchReason returns for it.
                    var reason = cursor.Need.Query.MismatchReason(row);
                    if (reason == null) cursor.Matched++;
                    else { int count; cursor.FilteredReasons.TryGetValue(reason, out count);
                        cursor.FilteredReasons[reason] = count + 1; }
                }
                cursor.Returned += response.Page.Rows.Count;
                cursor.Total = response.Page.Total;
                cursor.Size = response.Page.Size;
                if (response.Url != null) cursor.Visited.Add(response.Url.AbsoluteUri);
                cursor.Fingerprints.Add(response.Fingerprint);
                committed(cursor, response.Page);
                // An empty, final first page from wfggw or myssp triggers one retry with a rounded
                // fallback query. A non-null FallbackQuery blocks any second retry.
                if (cursor.Page == 1 && response.Page.Rows.Count == 0 &&
                    !response.Page.HasNext && cursor.FallbackQuery == null &&
                    (cursor.Session.Key == "wfggw" || cursor.Session.Key == "myssp"))
                {
                    var fallback = StockQuery.RoundFallbackQuery(cursor.Query);
                    if (fallback != null)
                    {
                        cursor.Need.Query.ProductFallback = fallback.Product;
                        cursor.FallbackQuery = fallback;
                        // Resetting Page, More, FirstNext, Total and Size makes the cursor
                        // eligible again from page one in a later pass.
                        cursor.Page = 0;
                        cursor.More = true;
                        cursor.FirstNext = null;
                        cursor.Total = null;
                        cursor.Size = null;
                        if (changed != null) changed(cursor);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds one fetched page plus its fingerprint; Url and Next are set only on the wfggw branch.
    /// </summary>
    private sealed class Response
    {
        internal StockPage Page;
        internal Uri Url;
        internal Uri Next;
        internal string Fingerprint;
    }
}

internal static class ContactNumbers
{
    /// <summary>
    /// Each value is split on ASCII and full-width commas, semicolons, the enumeration comma and
    /// newlines, then each part is trimmed. Parts that match a mobile or landline pattern once
    /// spaces, brackets and hyphens are removed are deduplicated by that compact form; all other
    /// parts are deduplicated by their trimmed text. The first spelling seen is the one kept, so
    /// "010-1234 5678" followed by "01012345678" keeps only the first.
    /// </summary>
    internal static string Merge(IEnumerable<string> values)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var output = new List<string>();
        foreach (string value in values)
        {
            foreach (string part in System.Text.RegularExpressions.Regex.Split(value ?? "", @"[,，、;；\r\n]+"))
            {
                string trimmed = part.Trim();
                if (trimmed.Length == 0) continue;
                string compact = System.Text.RegularExpressions.Regex.Replace(trimmed, @"[\s()（）\-－]+", "");
                string key = System.Text.RegularExpressions.Regex.IsMatch(compact, @"^(1[3-9]\d{9}|0\d{9,11})$") ? compact : trimmed;
                if (!seen.Add(key)) continue;
                output.Add(trimmed);
            }
        }
        // The sort key is 0 for landlines, including ones with an extension suffix, 2 for mobiles
        // and 1 for everything else. OrderBy is stable, so input order is kept within each rank.
        return string.Join("、", output.OrderBy(x => {
            string norm = System.Text.RegularExpressions.Regex.Replace(x,
                @"[\s()（）\-－]+", "");
            if (System.Text.RegularExpressions.Regex.IsMatch(norm, @"^0\d{9,11}$") ||
                System.Text.RegularExpressions.Regex.IsMatch(x,
                    @"^0[\d\s()（）\-－]+(?:分机|转|ext\.?|#)\s*\d+$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return 0;
            return System.Text.RegularExpressions.Regex.IsMatch(norm, @"^1[3-9]\d{9}$") ? 2 : 1;
        }).ToArray());
    }
    internal static string ForRows(IEnumerable<StockRow> rows)
    {
        // Both phone fields of each row are merged in row order; null fields become empty strings
        // and contribute nothing.
        return Merge(rows.SelectMany(x => new[] { x.电话, x.手机 }));
    }
}

/// <summary>
/// One page as returned by a source. Total and Size may be absent, and a non-null SourceLimit stops
/// the cursor after this page is committed.
/// </summary>
internal sealed class StockPage
{
    internal List<StockRow> Rows;
    internal bool HasNext;
    internal long? Total;
    internal int? Size;
    internal string SourceLimit;
}
