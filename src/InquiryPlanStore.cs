/*
 * Keeps an inquiry plan of at most 50 stock rows, grouped into at most 50 batches, and stores it
 * as a JSON file. Every mutating call takes the gate, builds copied next lists of items and
 * batches, and hands them to Persist. Persist validates and serializes them, checks that the file
 * still matches the bytes last read or written, and swaps in a temp file. Only after that succeeds
 * do the in-memory items, batches and snapshot change. Loading accepts format versions 1 and 2
 * with exact key counts and types. Callers only ever receive copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal sealed class InquiryPlanStore {
    /// <summary>
    /// Limit caps both items and batches. MaxBytes caps the file size on read and on write, and
    /// also the JSON length.
    /// </summary>
    internal const int Limit = 50, MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// The StockRow property names that are copied, validated and serialized by reflection; each
    /// stored Stock object must have exactly these keys.
    /// </summary>
    internal static readonly string[] Fields = new[] { "来源","类型","品种","产地","规格","材质","数量","价格","商家","电话","手机","更新时间","商家网页","仓库" };
    /// <summary>
    /// Throws on invalid UTF-8 while loading, and writes no BOM.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private readonly object gate = new object();
    private readonly string path;
    private readonly Func<DateTimeOffset> clock;
    private List<InquiryPlanItem> items;
    private List<InquiryBatch> batches = new List<InquiryBatch>();
    /// <summary>
    /// Exact bytes last read or written; null means no file existed. EnsureUnchanged compares
    /// against it.
    /// </summary>
    private byte[] snapshot;

    /// <summary>
    /// Returns a shallow copy of the batch list, which the mutating methods also use as their
    /// working list. The lock is reentrant, so calls made from within other locked methods work.
    /// </summary>
    internal List<InquiryBatch> Batches() { lock (gate) return batches.Select(x => new InquiryBatch { Id = x.Id, CreatedAtUtc = x.CreatedAtUtc }).ToList(); }
    internal InquiryBatch NewBatch() {
        lock (gate) {
            // Pruning runs first, so a full batch list gives up its oldest empty batch to make
            // room for the new one.
            var next = Batches(); PruneEmptyBatches(next, items); var batch = CreateBatch(next); next.Add(batch);
            Persist(items.Select(Copy).ToList(), next); return new InquiryBatch { Id = batch.Id, CreatedAtUtc = batch.CreatedAtUtc };
        }
    }
    private static void PruneEmptyBatches(List<InquiryBatch> next, List<InquiryPlanItem> goods) {
        while (next.Count >= Limit) {
            // Each pass removes the empty batch with the earliest CreatedAtUtc, breaking ties by
            // list position. For example, with 50 batches where two empty ones share a time, the
            // lower index goes and 49 remain.
            var old = next.Select((batch, index) => new { batch, index }).Where(x => !goods.Any(item => item.BatchId == x.batch.Id))
                .OrderBy(x => x.batch.CreatedAtUtc).ThenBy(x => x.index).FirstOrDefault();
            // Thrown when every batch holds an item, before anything is persisted, so the file and
            // memory stay unchanged.
            if (old == null) throw new InvalidOperationException("已满50批且没有空批次；手动新建不会删除货源，请先明确删除不需要的货源。未更改原计划。");
            next.RemoveAt(old.index);
        }
    }
    private InquiryBatch CreateBatch(List<InquiryBatch> next) {
        if (next.Count >= Limit) throw new InvalidOperationException("询价批次已满50批；未删除或替换旧批次。");
        // The lowercase hyphenated "D" form is exactly what ValidateBatch requires.
        return new InquiryBatch { Id = Guid.NewGuid().ToString("D"), CreatedAtUtc = clock().ToUniversalTime() };
    }

    internal InquiryPlanStore() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SteelStockSearch", "inquiry-plan.json"), () => DateTimeOffset.UtcNow) { }
    internal InquiryPlanStore(string file, Func<DateTimeOffset> now) {
        // The full path is fixed once, so every later read and write uses the same file.
        path = Path.GetFullPath(file); clock = now ?? throw new ArgumentNullException("now");
        // A missing file or directory gives a null snapshot and an empty plan. Any read or parse
        // failure is wrapped, and the file is left untouched. Parse also fills batches.
        try { snapshot = ReadDisk(); items = snapshot == null ? new List<InquiryPlanItem>() : Parse(snapshot); }
        catch (Exception ex) { throw new InvalidOperationException("对比结果无法加载，原文件不会被覆盖。请检查格式、大小和访问权限。", ex); }
    }
    internal List<InquiryPlanItem> List() { lock (gate) return items.Select(Copy).ToList(); }
    /// <summary>
    /// Targets the first batch in list order. With no batches, FirstOrDefault gives null, and the
    /// item gets a new implicit batch.
    /// </summary>
    internal InquiryPlanItem Add(StockRow stock, out bool duplicate) { lock (gate) return Add(Batches().Select(x => x.Id).FirstOrDefault(), stock, out duplicate); }
    internal InquiryPlanItem Add(string batchId, StockRow stock, out bool duplicate) {
        lock (gate) {
            var next = Batches(); var implicitBatch = batchId == null; if (!implicitBatch && !next.Any(x => x.Id == batchId)) throw new InvalidOperationException("目标询价批次不存在。");
            var row = CopyStock(stock); ValidateStock(row); string key = Identity(row);
            // Duplicates are matched only within the target batch, using the normalized identity.
            var existing = items.FirstOrDefault(x => x.BatchId == batchId && Identity(x.Stock) == key);
            // A duplicate writes nothing but still checks the file on disk, so an external edit
            // surfaces here too.
            if (existing != null) { EnsureUnchanged(); duplicate = true; return Copy(existing); }
            if (implicitBatch) batchId = Guid.NewGuid().ToString("D");
            var added = new InquiryPlanItem { BatchId=batchId, Id = Guid.NewGuid().ToString("D"), Stock = row, AddedAtUtc = clock().ToUniversalTime(), PriceNote = "" };
            ValidateItem(added); var nextItems = items.Select(Copy).ToList(); nextItems.Add(added);
            // Evicts the overflow count of the oldest existing items, ordered by AddedAtUtc and
            // then position. The new item is never chosen because the source is items, not
            // nextItems. For example, 50 items plus 1 gives 51, so Take(1) drops the oldest.
            var oldest = items.Select((value, index) => new { value, index }).OrderBy(x => x.value.AddedAtUtc).ThenBy(x => x.index).Take(Math.Max(0, nextItems.Count - Limit)).Select(x => x.value.Id).ToList();
            nextItems.RemoveAll(x => oldest.Contains(x.Id));
            // Pruning checks nextItems, so a batch emptied by the eviction above can be removed to
            // make room for the new batch.
            if (implicitBatch) { PruneEmptyBatches(next, nextItems); next.Add(new InquiryBatch { Id=batchId, CreatedAtUtc=added.AddedAtUtc }); }
            Persist(nextItems, next); duplicate = false; return Copy(added);
        }
    }
    internal void Update(string id, bool quoted, string priceNote) {
        // With no batch list given, Persist writes the current batches unchanged.
        lock (gate) { if (priceNote == null || priceNote.Length > 2000) throw new InvalidOperationException("价格备注最多2000个字符。"); var next = items.Select(Copy).ToList(); var item = next.FirstOrDefault(x => x.Id == id); if (item == null) throw new InvalidOperationException("计划条目不存在，请重新打开计划。"); item.Quoted = quoted; item.PriceNote = priceNote; Persist(next); }
    }
    internal void Delete(string id) { lock (gate) { var next = items.Select(Copy).ToList(); if (next.RemoveAll(x => x.Id == id) != 1) throw new InvalidOperationException("计划条目不存在。"); Persist(next); } }
    /// <summary>
    /// Items of the batch go with it; otherwise Serialize would reject items that point at a
    /// missing batch.
    /// </summary>
    internal void DeleteBatch(string batchId) { lock (gate) { var next = Batches(); if (next.RemoveAll(x => x.Id == batchId) != 1) throw new InvalidOperationException("询价批次不存在。"); Persist(items.Where(x => x.BatchId != batchId).Select(Copy).ToList(), next); } }
    /// <summary>
    /// Writes an empty version-2 file rather than deleting it.
    /// </summary>
    internal void ClearAll() { lock (gate) Persist(new List<InquiryPlanItem>(), new List<InquiryBatch>()); }

    internal static StockRow CopyStock(StockRow row) {
        if (row == null) throw new InvalidOperationException("请选择具体货源行。");
        // Null fields become "", so a copy always has non-null strings for every name in Fields.
        var c = new StockRow(); foreach (var f in Fields) typeof(StockRow).GetProperty(f).SetValue(c, (string)typeof(StockRow).GetProperty(f).GetValue(row, null) ?? "", null); return c;
    }
    private static InquiryPlanItem Copy(InquiryPlanItem item) { return new InquiryPlanItem { BatchId=item.BatchId, Id = item.Id, Stock = CopyStock(item.Stock), AddedAtUtc = item.AddedAtUtc, Quoted = item.Quoted, PriceNote = item.PriceNote }; }
    /// <summary>
    /// Strips all whitespace and upper-cases invariantly, so " q235 b" becomes "Q235B".
    /// </summary>
    private static string Norm(string s) { return new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant(); }
    /// <summary>
    /// Length-prefixes each value so joins cannot collide: "AB","C" gives "2:AB|1:C" and "A","BC"
    /// gives "1:A|2:BC". Price, quantity, phones and update time are not part of the key, so the
    /// same listing with a new price counts as a duplicate.
    /// </summary>
    private static string Identity(StockRow s) { return string.Join("|", new[] { s.商家, s.来源, s.类型, s.品种, s.规格, s.材质, s.产地, s.仓库 }.Select(v => { var n = Norm(v); return n.Length + ":" + n; })); }
    private static void ValidateStock(StockRow row) {
        // Rejects null, anything over 4000 characters, and control characters other than CR, LF
        // and tab.
        foreach (var f in Fields) { var v = (string)typeof(StockRow).GetProperty(f).GetValue(row, null); if (v == null || v.Length > 4000 || v.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')) throw new InvalidOperationException("货源字段无效或超过4000字符。"); }
        if (string.IsNullOrWhiteSpace(row.商家) || string.IsNullOrWhiteSpace(row.来源) || string.IsNullOrWhiteSpace(row.规格)) throw new InvalidOperationException("货源缺少公司、来源或规格，不能加入计划。");
        // Only a non-empty address is passed on; the return value is not used here.
        if (row.商家网页.Length > 0) StockFold.SafeCompanyUrl(row.商家网页);
    }
    private static void ValidateItem(InquiryPlanItem item) {
        // The Id must round-trip exactly in "D" form, so uppercase or braced GUIDs fail.
        // AddedAtUtc needs a zero offset and non-zero ticks.
        Guid instance; if (!Guid.TryParseExact(item.Id, "D", out instance) || instance == Guid.Empty || instance.ToString("D") != item.Id || item.AddedAtUtc.Offset != TimeSpan.Zero || item.AddedAtUtc.Ticks == 0 || item.PriceNote == null || item.PriceNote.Length > 2000) throw new InvalidOperationException("计划ID、时间或备注无效。"); ValidateStock(item.Stock);
    }
    /// <summary>
    /// MaxJsonLength counts characters; RecursionLimit bounds nesting depth.
    /// </summary>
    private static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 12 }; }
    private static Dictionary<string, object> Object(object raw, int count) {
        // Requiring an exact key count, together with named lookups of that many keys, rejects
        // unknown extra keys.
        var o = raw as Dictionary<string, object>; if (o == null || o.Count != count) throw new InvalidOperationException("计划字段不完整或存在未知字段。"); return o;
    }
    /// <summary>
    /// The runtime type must match exactly, with no conversion; ticks are therefore stored and read
    /// as strings.
    /// </summary>
    private static object Field(Dictionary<string, object> obj, string key, Type type) { object v; if (!obj.TryGetValue(key, out v) || v == null || v.GetType() != type) throw new InvalidOperationException("计划字段类型错误：" + key); return v; }
    private static DateTimeOffset ReadTime(Dictionary<string, object> obj, string key) {
        // NumberStyles.None allows digits only, with no sign or whitespace. The range is 1 to
        // DateTime.MaxValue.Ticks.
        long ticks; if (!long.TryParse((string)Field(obj, key, typeof(string)), NumberStyles.None, CultureInfo.InvariantCulture, out ticks) || ticks <= 0 || ticks > DateTime.MaxValue.Ticks) throw new InvalidOperationException("批次时间无效。"); return new DateTimeOffset(ticks, TimeSpan.Zero);
    }
    private static void ValidateBatch(InquiryBatch batch) {
        Guid id; if (!Guid.TryParseExact(batch.Id, "D", out id) || id == Guid.Empty || id.ToString("D") != batch.Id || batch.CreatedAtUtc.Offset != TimeSpan.Zero || batch.CreatedAtUtc.Ticks <= 0) throw new InvalidOperationException("批次ID或时间无效。");
    }
    private List<InquiryPlanItem> Parse(byte[] bytes) {
        string text = Utf8.GetString(bytes).TrimStart('\uFEFF'); var root = Json().DeserializeObject(text) as Dictionary<string, object>;
        // Version is read before the key count check because the count depends on it: version 1
        // has Version and Items, and version 2 adds Batches.
        if (root == null) throw new InvalidOperationException("计划不是对象。"); int version = (int)Field(root, "Version", typeof(int)); if (version != 1 && version != 2) throw new InvalidOperationException("不支持的计划版本。");
        Object(root, version == 1 ? 2 : 3); var importedBatches = new List<InquiryBatch>();
        if (version == 2) foreach (var raw in (object[])Field(root, "Batches", typeof(object[]))) {
            var value = Object(raw, 2); var batch = new InquiryBatch { Id = (string)Field(value, "Id", typeof(string)), CreatedAtUtc = ReadTime(value, "CreatedAtUtcTicks") };
            // Rejects a repeated id or a 51st batch.
            ValidateBatch(batch); if (importedBatches.Any(x => x.Id == batch.Id) || importedBatches.Count >= Limit) throw new InvalidOperationException("重复或过多批次。"); importedBatches.Add(batch);
        }
        var raws = (object[])Field(root, "Items", typeof(object[])); if (raws.Length > Limit) throw new InvalidOperationException("计划超过50条。");
        var nextItems = new List<InquiryPlanItem>(); var ids = new HashSet<string>(); var identities = new HashSet<string>();
        foreach (var raw in raws) {
            // Items have 6 keys in version 1 and 7 in version 2, where BatchId is added. Stock
            // needs exactly 14 keys.
            var obj = Object(raw, version == 1 ? 6 : 7); var stockObj = Object(Field(obj, "Stock", typeof(Dictionary<string, object>)), Fields.Length); var stock = new StockRow();
            foreach (var f in Fields) typeof(StockRow).GetProperty(f).SetValue(stock, (string)Field(stockObj, f, typeof(string)), null);
            // Each item also carries its own Version, which must be 1 in both formats.
            long added; if (!long.TryParse((string)Field(obj, "AddedAtUtcTicks", typeof(string)), NumberStyles.None, CultureInfo.InvariantCulture, out added) || added <= 0 || added > DateTime.MaxValue.Ticks) throw new InvalidOperationException("计划添加时间无效。"); if ((int)Field(obj, "Version", typeof(int)) != 1) throw new InvalidOperationException("条目版本无效。");
            var item = new InquiryPlanItem { Id = (string)Field(obj, "Id", typeof(string)), Stock = stock, AddedAtUtc = new DateTimeOffset(added, TimeSpan.Zero), Quoted = (bool)Field(obj, "Quoted", typeof(bool)), PriceNote = (string)Field(obj, "PriceNote", typeof(string)) };
            if (version == 1) {
                // Version-1 items get a batch id hashed from their added ticks. Items added in the
                // same tick therefore share a batch, and reloading gives the same ids.
                string batchId; using (MD5 md5 = MD5.Create()) batchId = new Guid(md5.ComputeHash(Utf8.GetBytes("legacy:" + added.ToString(CultureInfo.InvariantCulture)))).ToString("D");
                item.BatchId=batchId; if(!importedBatches.Any(x=>x.Id==batchId)) importedBatches.Add(new InquiryBatch{Id=batchId,CreatedAtUtc=item.AddedAtUtc});
            } else item.BatchId = (string)Field(obj, "BatchId", typeof(string));
            // In version 1, identities ignore the batch, so the same stock twice anywhere is
            // rejected; in version 2 they are kept per batch.
            if (!importedBatches.Any(x=>x.Id==item.BatchId)) throw new InvalidOperationException("条目指向不存在的批次。"); ValidateItem(item); if (!ids.Add(item.Id) || !identities.Add((version==1?"":item.BatchId)+Identity(stock))) throw new InvalidOperationException("计划含重复ID或重复货源。"); nextItems.Add(item);
        }
        // Side effect: replaces batches with the loaded list.
        batches=importedBatches; return nextItems;
    }
    private static byte[] Serialize(List<InquiryPlanItem> next, List<InquiryBatch> nextBatches) {
        if (next.Count > Limit || nextBatches.Count > Limit) throw new InvalidOperationException("计划超过50条或50批。");
        var serializedBatches = new List<object>(); var batchIds = new HashSet<string>();
        // Ticks are written as invariant strings to match ReadTime.
        foreach (var batch in nextBatches) { ValidateBatch(batch); if (!batchIds.Add(batch.Id)) throw new InvalidOperationException("批次ID重复。"); serializedBatches.Add(new Dictionary<string, object> { { "Id", batch.Id }, { "CreatedAtUtcTicks", batch.CreatedAtUtc.Ticks.ToString(CultureInfo.InvariantCulture) } }); }
        var ids = new HashSet<string>(); var identities = new HashSet<string>(); var items = new List<object>();
        foreach (var item in next) {
            // Every item must point at a batch in the list being written.
            ValidateItem(item); if (!batchIds.Contains(item.BatchId) || !ids.Add(item.Id) || !identities.Add(item.BatchId + Identity(item.Stock))) throw new InvalidOperationException("条目批次或身份无效。");
            var stock = new Dictionary<string, object>(); foreach (var f in Fields) stock.Add(f, typeof(StockRow).GetProperty(f).GetValue(item.Stock, null));
            items.Add(new Dictionary<string, object> { { "Version", 1 }, { "BatchId", item.BatchId }, { "Id", item.Id }, { "Stock", stock }, { "AddedAtUtcTicks", item.AddedAtUtc.Ticks.ToString(CultureInfo.InvariantCulture) }, { "Quoted", item.Quoted }, { "PriceNote", item.PriceNote } });
        }
        // Always writes version 2, so version-1 files are upgraded on their first save.
        var root = new Dictionary<string, object> { { "Version", 2 }, { "Batches", serializedBatches }, { "Items", items } };
        // Checked after encoding because Chinese text takes 3 bytes per character in UTF-8, more
        // than the character-based JSON limit reflects.
        byte[] data = Utf8.GetBytes(Json().Serialize(root)); if (data.Length > MaxBytes) throw new InvalidOperationException("计划文件超过2MB，未保存。"); return data;
    }
    private byte[] ReadDisk() {
        try {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.Length > MaxBytes) throw new InvalidOperationException("计划文件超过2MB，停止读取。");
                // Read may return fewer bytes than asked, so it loops; a zero read means the file
                // shrank.
                var bytes = new byte[(int)stream.Length]; int total = 0; while (total < bytes.Length) { int read = stream.Read(bytes, total, bytes.Length - total); if (read == 0) throw new IOException("计划读取不完整。"); total += read; }
                // An extra byte means the file grew while it was being read.
                if (stream.ReadByte() != -1) throw new IOException("计划在读取中变化。");
                return bytes;
            }
        } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
    }
    private void EnsureUnchanged() {
        byte[] current = ReadDisk();
        // Counts as changed if exactly one side is null or the contents differ. For example, a
        // file deleted externally while a snapshot exists throws.
        if ((current != null || snapshot != null) && (current == null || snapshot == null || !current.SequenceEqual(snapshot))) throw new IOException("计划文件已被外部修改；未覆盖文件，请关闭其他编辑程序后重新打开本软件加载。");
    }
    private void Persist(List<InquiryPlanItem> next, List<InquiryBatch> nextBatches = null) {
        // Serializing first means invalid state fails before the disk is touched.
        nextBatches = nextBatches ?? Batches(); byte[] data = Serialize(next, nextBatches); EnsureUnchanged();
        // The temp file is in the same directory, so Move or Replace stays on one volume.
        string dir = Path.GetDirectoryName(path); Directory.CreateDirectory(dir); string temp = Path.Combine(dir, ".inquiry-plan-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            // Flush(true) forces the data to disk before the swap.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); }
            // Checks again just before the swap. Move handles the no-file case, since Replace
            // needs an existing destination. State changes only on success, and finally removes
            // any leftover temp file.
            EnsureUnchanged(); if (snapshot == null) File.Move(temp, path); else File.Replace(temp, path, null); snapshot = data; items = next; batches=nextBatches;
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
