/*
 * Keeps per-company inquiry notes in a JSON file under the local application data folder, and
 * provides a dialog for editing one note. InquiryStore loads and validates the whole file when it
 * is constructed, drops entries older than 72 hours, and serializes every operation through one
 * lock. Each change is built as a new dictionary and written to a temporary file. The store checks
 * that the file on disk still matches the bytes it last saw, then swaps the new file in, and only
 * after that replaces its in-memory records. InquiryDialog prefills from an existing record and
 * exposes the checkbox state and trimmed note once it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

internal sealed class InquiryStore {
    /// <summary>
    /// A record stays active while its age is strictly below this; for example, one saved 71 hours
    /// ago is kept and one saved exactly 72 hours ago is dropped.
    /// </summary>
    private static readonly long LifetimeTicks = TimeSpan.FromHours(72).Ticks;
    /// <summary>
    /// Caps the bytes read from disk and the bytes written, and also serves as the serializer's
    /// MaxJsonLength.
    /// </summary>
    private const int MaxBytes = 2097152;
    private const int MaxEntries = 5000;
    private const int MaxNote = 2000;
    /// <summary>
    /// Writes no BOM, and throws on invalid byte sequences, so a corrupt file fails Parse instead
    /// of being silently altered.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private readonly object gate = new object();
    private readonly string path;
    private readonly Func<DateTimeOffset> now;
    private Dictionary<string, InquiryRecord> records;
    /// <summary>
    /// Holds the exact bytes last read or written, or null when the file did not exist. Persist
    /// compares the current disk contents against this to detect changes made by anyone else.
    /// </summary>
    private byte[] diskSnapshot;

    internal InquiryStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SteelStockSearch", "inquiries.json"),
            delegate() { return DateTimeOffset.UtcNow; }) { }

    internal InquiryStore(string path, Func<DateTimeOffset> now) {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("询价记录路径不能为空。");
        if (now == null) throw new InvalidOperationException("询价记录时钟不能为空。");
        try { this.path = Path.GetFullPath(path); }
        catch (Exception ex) { throw Error("询价记录路径无效。", ex); }
        this.now = now;
        try {
            diskSnapshot = ReadDisk();
            // A missing file or directory yields an empty store. A file that exists must parse
            // completely, otherwise construction fails and the file is left untouched.
            records = diskSnapshot == null ? NewRecords() : Parse(diskSnapshot);
            // Purging here may rewrite the file immediately if the loaded data already holds
            // expired entries.
            PurgeCore(Clock());
        }
        catch (Exception ex) { throw Error("无法加载询价记录；请检查文件、格式或访问权限，原文件不会被覆盖。", ex); }
    }

    /// <summary>
    /// Returns a copy, so callers cannot mutate stored state. Returns null when the entry is absent
    /// or expired; the purge beforehand may write the file.
    /// </summary>
    internal InquiryRecord Get(string company) {
        string key = Key(company);
        lock (gate) {
            try {
                PurgeCore(Clock());
                InquiryRecord item;
                return records.TryGetValue(key, out item) ? Copy(item) : null;
            }
            catch (Exception ex) { throw Error("无法读取或清理询价记录，请检查文件和访问权限。", ex); }
        }
    }

    internal void Save(string company, bool quoted, string note) {
        // Key and note validation run outside the try, so their messages reach the caller
        // unwrapped.
        string key = Key(company);
        note = note ?? "";
        if (note.Length > MaxNote) throw new InvalidOperationException("询价备注不能超过2000个字符。");
        lock (gate) {
            try {
                DateTimeOffset time = Clock();
                // Works on a filtered copy, so expired entries are dropped in the same write and a
                // failure leaves the current records unchanged.
                Dictionary<string, InquiryRecord> next = ActiveRecords(time);
                // An unquoted record with a blank note means delete. This is the combination the
                // dialog's clear button produces.
                if (!quoted && string.IsNullOrWhiteSpace(note)) next.Remove(key);
                else next[key] = new InquiryRecord { Quoted = quoted, Note = note, SavedAt = time };
                // Counted after the insert, so replacing an existing key at 5000 entries succeeds,
                // but adding a 5001st entry fails.
                if (next.Count > MaxEntries) throw new InvalidOperationException("询价记录不能超过5000条。");
                Persist(next);
            }
            catch (Exception ex) { throw Error("无法保存询价记录；内存中的记录未更改，请检查容量和访问权限。", ex); }
        }
    }

    /// <summary>
    /// Returns true only when something expired and the file was rewritten.
    /// </summary>
    internal bool PurgeExpired() {
        lock (gate) {
            try { return PurgeCore(Clock()); }
            catch (Exception ex) { throw Error("无法清理过期询价记录；内存中的记录未更改。", ex); }
        }
    }

    /// <summary>
    /// Normalizing to UTC keeps the tick arithmetic consistent whatever offset the clock reports.
    /// </summary>
    private DateTimeOffset Clock() { return now().ToUniversalTime(); }

    /// <summary>
    /// Strips every whitespace character and upper-cases invariantly, so "ab c" and " A BC" share
    /// the key "ABC". The length is checked inside the loop to stop early on huge input, and
    /// checked again after upper-casing.
    /// </summary>
    private static string Key(string company) {
        if (company == null) throw new InvalidOperationException("商家名称不能为空。");
        StringBuilder builder = new StringBuilder();
        foreach (char character in company) {
            if (!char.IsWhiteSpace(character)) builder.Append(character);
            if (builder.Length > 300) throw new InvalidOperationException("商家名称去空白后不能超过300个字符。");
        }
        if (builder.Length == 0) throw new InvalidOperationException("商家名称不能为空。");
        string key = builder.ToString().ToUpperInvariant();
        if (key.Length > 300) throw new InvalidOperationException("商家名称去空白后不能超过300个字符。");
        return key;
    }

    private static InquiryRecord Copy(InquiryRecord record) {
        return new InquiryRecord { Quoted = record.Quoted, Note = record.Note, SavedAt = record.SavedAt };
    }

    private static Dictionary<string, InquiryRecord> NewRecords() {
        return new Dictionary<string, InquiryRecord>(StringComparer.Ordinal);
    }

    private Dictionary<string, InquiryRecord> ActiveRecords(DateTimeOffset time) {
        Dictionary<string, InquiryRecord> active = NewRecords();
        foreach (KeyValuePair<string, InquiryRecord> item in records)
            if (unchecked(time.UtcDateTime.Ticks - item.Value.SavedAt.UtcDateTime.Ticks) < LifetimeTicks)
                active.Add(item.Key, item.Value);
        return active;
    }

    private bool PurgeCore(DateTimeOffset time) {
        Dictionary<string, InquiryRecord> active = ActiveRecords(time);
        // Because active is a subset of records, equal counts mean nothing expired, and no write
        // happens.
        if (active.Count == records.Count) return false;
        Persist(active);
        return true;
    }

    private static System.Web.Script.Serialization.JavaScriptSerializer Serializer() {
        // RecursionLimit bounds how deeply nested the parsed input may be.
        return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 8 };
    }

    private static Dictionary<string, InquiryRecord> Parse(byte[] bytes) {
        string json = Utf8.GetString(bytes);
        // Drops a leading BOM character, if one is present.
        if (json.Length > 0 && json[0] == '\uFEFF') json = json.Substring(1);
        // JavaScriptSerializer returns object[] for a JSON array, so anything else at the top
        // level is rejected.
        object[] array = Serializer().DeserializeObject(json) as object[];
        if (array == null || array.Length > MaxEntries) throw new InvalidOperationException("询价文件必须是最多5000条的记录数组。");
        Dictionary<string, InquiryRecord> loaded = NewRecords();
        foreach (object item in array) {
            Dictionary<string, object> row = item as Dictionary<string, object>;
            object rawCompany, rawQuoted, rawNote, rawTicks;
            // Each row must have exactly these four keys with these types. Ticks are a string
            // because Persist writes them that way.
            if (row == null || row.Count != 4
                || !row.TryGetValue("Company", out rawCompany)
                || !row.TryGetValue("Quoted", out rawQuoted)
                || !row.TryGetValue("Note", out rawNote)
                || !row.TryGetValue("SavedAtUtcTicks", out rawTicks)
                || !(rawCompany is string) || !(rawQuoted is bool)
                || !(rawNote is string) || !(rawTicks is string)) {
                throw new InvalidOperationException("询价文件记录字段或类型无效。");
            }
            string company = Key((string)rawCompany);
            // Rejects rows Save could never have written: a company not already in key form, an
            // over-long note, an unquoted row with a blank note, or a duplicate key.
            // NumberStyles.None also rejects signs and surrounding spaces in the ticks.
            if (company != (string)rawCompany || ((string)rawNote).Length > MaxNote
                || (!(bool)rawQuoted && string.IsNullOrWhiteSpace((string)rawNote))
                || !long.TryParse((string)rawTicks, NumberStyles.None, CultureInfo.InvariantCulture, out long ticks)
                || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks || loaded.ContainsKey(company)) {
                throw new InvalidOperationException("询价文件含有无效、重复或超限记录。");
            }
            loaded.Add(company, new InquiryRecord {
                Quoted = (bool)rawQuoted,
                Note = (string)rawNote,
                SavedAt = new DateTimeOffset(ticks, TimeSpan.Zero)
            });
        }
        return loaded;
    }

    private byte[] ReadDisk() {
        try {
            // Other readers are allowed, but writers are blocked while the file is being read.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.Length > MaxBytes) throw new InvalidOperationException("询价文件超过2MB，已停止读取。");
                // This cannot overflow, because the length was already bounded by MaxBytes.
                int length = checked((int)stream.Length);
                byte[] bytes = new byte[length];
                int position = 0;
                while (position < length) {
                    // Read may return fewer bytes than requested. A zero return before the
                    // expected length means the file shrank during the read.
                    int count = stream.Read(bytes, position, length - position);
                    if (count == 0) throw new IOException("询价文件读取不完整。");
                    position += count;
                }
                // Any extra byte means the file grew after its length was taken.
                if (stream.ReadByte() != -1) throw new IOException("询价文件在读取期间发生变化。");
                return bytes;
            }
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    private static bool Same(byte[] left, byte[] right) {
        // Two nulls (file absent both times) count as the same; null against bytes does not.
        if (left == null || right == null) return left == right;
        if (left.Length != right.Length) return false;
        for (int index = 0; index < left.Length; index++) if (left[index] != right[index]) return false;
        return true;
    }

    /// <summary>
    /// Ordinal key sorting makes identical records serialize to identical bytes. Every step that
    /// can fail runs before snapshot and records are assigned, so an exception leaves memory
    /// exactly as it was.
    /// </summary>
    private void Persist(Dictionary<string, InquiryRecord> next) {
        var rows = new List<Dictionary<string, object>>();
        List<string> keys = new List<string>(next.Keys);
        keys.Sort(StringComparer.Ordinal);
        foreach (string company in keys) {
            InquiryRecord record = next[company];
            rows.Add(new Dictionary<string, object> {
                { "Company", company },
                { "Quoted", record.Quoted },
                { "Note", record.Note },
                { "SavedAtUtcTicks", record.SavedAt.UtcDateTime.Ticks.ToString(CultureInfo.InvariantCulture) }
            });
        }
        byte[] bytes = Utf8.GetBytes(Serializer().Serialize(rows));
        if (bytes.Length > MaxBytes) throw new InvalidOperationException("询价文件不能超过2MB。");
        // Checking before creating the temporary file avoids the write when the file has already
        // diverged. The check is repeated just before the swap.
        if (!Same(diskSnapshot, ReadDisk())) throw new IOException("询价文件已被其他程序修改，请重新加载后再操作。");
        string directory = Path.GetDirectoryName(path);
        Directory.CreateDirectory(directory);
        // The random name lets CreateNew fail rather than reuse an existing file.
        string temp = Path.Combine(directory, ".inquiries-" + Guid.NewGuid().ToString("N") + ".tmp");
        bool cleanup = false;
        try {
            using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // Set only once this call has created the file, so a CreateNew failure never
                // deletes someone else's file.
                cleanup = true;
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the data through to disk before the swap.
                stream.Flush(true);
            }
            if (!Same(diskSnapshot, ReadDisk())) throw new IOException("询价文件已被其他程序修改，请重新加载后再操作。");
            // Move is used when no file existed at the last read, and Replace otherwise, with no
            // backup copy.
            if (diskSnapshot == null) File.Move(temp, path);
            else File.Replace(temp, path, null);
            cleanup = false;
            diskSnapshot = bytes;
            records = next;
        }
        catch (Exception ex) {
            if (cleanup) {
                try { File.Delete(temp); }
                catch (Exception cleanupEx) { throw new AggregateException("保存失败，且无法删除本次临时文件。", ex, cleanupEx); }
            }
            throw;
        }
    }

    private static InvalidOperationException Error(string message, Exception cause) {
        return new InvalidOperationException(message, cause);
    }
}

internal sealed class InquiryDialog : Form {
    private readonly CheckBox quoted = new CheckBox { Text = "已询过价", AutoSize = true };

    /// <summary>
    /// MaxLength matches InquiryStore's 2000-character note limit.
    /// </summary>
    private readonly TextBox note = new TextBox {
        Multiline = true,
        MaxLength = 2000,
        ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Fill
    };

    internal bool Quoted { get { return quoted.Checked; } }
    /// <summary>
    /// Trimmed, so a whitespace-only note comes back empty.
    /// </summary>
    internal string Note { get { return note.Text.Trim(); } }

    internal InquiryDialog(string company, string specification, InquiryRecord record) {
        Text = "记录询价";
        Size = new Size(650, 460);
        MinimumSize = new Size(500, 350);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Microsoft YaHei UI", 9.5F);
        Padding = new Padding(24);

        FlowLayoutPanel content = new FlowLayoutPanel {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
        content.Controls.Add(new Label {
            Text = company,
            AutoSize = true,
            MaximumSize = new Size(540, 0),
            Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 12)
        });
        content.Controls.Add(new Label {
            Text = "当前货源：" + specification,
            AutoSize = true,
            MaximumSize = new Size(540, 0),
            ForeColor = SteelTheme.Muted,
            Margin = new Padding(0, 0, 0, 12)
        });
        content.Controls.Add(quoted);
        content.Controls.Add(new Label {
            Text = "写下规格、报价或交期，方便下次联系。同公司共享，保留3天。",
            AutoSize = true
        });
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55 };
        SteelButton save = new SteelButton { Text = "保存记录", Tag = "primary", AutoSize = true, DialogResult = DialogResult.OK };
        SteelButton clear = new SteelButton { Text = "清除记录", AutoSize = true };
        // Clearing returns OK with an unchecked box and an empty note, which Save treats as a
        // deletion.
        clear.Click += delegate { quoted.Checked = false; note.Clear(); DialogResult = DialogResult.OK; Close(); };
        SteelButton cancel = new SteelButton { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
        actions.Controls.Add(save);
        actions.Controls.Add(clear);
        actions.Controls.Add(cancel);
        // The note box is added first so that, under WinForms docking, it fills the space left
        // after the top and bottom panels.
        Controls.Add(note); Controls.Add(content); Controls.Add(actions);
        // Prefills from the stored record; otherwise the form starts empty and unchecked.
        if (record != null) { quoted.Checked = record.Quoted; note.Text = record.Note; }
        AcceptButton = save;
        CancelButton = cancel;
        SteelTheme.Apply(this);
    }
}

internal sealed class InquiryBatch {
    internal string Id;
    internal DateTimeOffset CreatedAtUtc;
}

internal sealed class InquiryPlanItem {
    internal string BatchId;
    internal string Id;
    internal StockRow Stock;
    internal DateTimeOffset AddedAtUtc;
    internal bool Quoted;
    internal string PriceNote;
}
