/*
 * Turns a text, CSV/TSV, XLSX, DOCX or image file into a list of steel size rows. Read checks the
 * file size and picks a reader by extension. Text files are read in bounded chunks, and OOXML
 * archives are unpacked entry by entry into tab- and line-separated text. Images go through an
 * embedded PowerShell OCR script run as a child process. Every path ends in Parse, which scans
 * each line with Candidates, widens each hit to its delimited segment to collect labelled fields,
 * and keeps only sizes that SteelSectionSpec.Parse accepts; any limit breach throws, so a caller
 * gets the whole list or an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

internal static class SteelSpecImporter {
    /// <summary>最多接受200条识别结果，超过则拒绝整批而不是截断。</summary>
    internal const int MaxRows = 200;
    /// <summary>允许处理的可读文本上限（按 UTF-16 字符计）。</summary>
    internal const int MaxText = 2 * 1024 * 1024;
    /// <summary>单个导入文件的安全上限（16 MB）。</summary>
    internal const long MaxFile = 16L * 1024 * 1024;
    /// <summary>OOXML/ZIP 解压扩张防护上限（32 MB，防 ZIP bomb）。</summary>
    internal const long MaxExpanded = 32L * 1024 * 1024;
    /// <summary>
    /// Lines are counted from 1, and each kept row records its line number in Source. One line can
    /// yield several rows, one per Candidates match. A rejected or over-long size only drops that
    /// match, while the size limits below abort the whole batch.
    /// </summary>
    internal static List<ImportedSteelSpec> Parse(string text, string source, System.Threading.CancellationToken token) {
            // A null text is rejected the same way as an oversized one, so later steps never see
            // null.
            if (text == null || text.Length > MaxText) throw new InvalidOperationException("文本超过2M字符安全上限，整批未导入。");
            List<ImportedSteelSpec> rows = new List<ImportedSteelSpec>();
            using (StringReader reader = new StringReader(text)) {
            string raw; int line = 0;
            while ((raw = reader.ReadLine()) != null) {
            token.ThrowIfCancellationRequested(); line++;
            // An over-long line stops the batch instead of being skipped, so no partial result is
            // returned.
            if (raw.Length > 8192) throw new InvalidOperationException("单行超过8192字符，整批未导入；请先分行整理。");
            foreach (Match match in Candidates.Matches(raw)) {
            token.ThrowIfCancellationRequested();
            string spec = match.Groups["spec"].Value; string category = "自动识别";
            // A labelled prefix sets the category and is stripped, e.g. "槽钢：10" gives spec "10"
            // with category 槽钢. A bare "槽10" does not start with the full word, so it keeps its
            // text and stays 自动识别.
            if (spec.StartsWith("槽钢")) { category = "槽钢"; spec = Regex.Replace(spec, @"^槽钢\s*[:：]?\s*", ""); }
            else if (spec.StartsWith("工字钢")) { category = "工字钢"; spec = Regex.Replace(spec, @"^工字钢\s*[:：]?\s*", ""); }
            // Widen the match left and right to the nearest ; ； or | (or the line ends). For
            // "品名：方管；50*50*3 材质：Q235|…" the segment becomes "50*50*3 材质：Q235", so labels only
            // count when they share the size's segment.
            int start = match.Index, end = match.Index + match.Length;
            while (start > 0 && ";；|".IndexOf(raw[start - 1]) < 0) start--;
            while (end < raw.Length && ";；|".IndexOf(raw[end]) < 0) end++;
            string segment = raw.Substring(start, end - start);
            // Field returns "" when a label is absent, which the length checks below rely on.
            string product = Field(segment, "品名|品种"), material = Field(segment, "材质");
            string namedCategory = Field(segment, "品类");
            // An explicit 品类 label overrides both the prefix-derived category and the keyword
            // scan.
            if (namedCategory.Length > 0) category = namedCategory;
            else {
                // Keywords are reduced with SteelSectionSpec.Canonical and de-duplicated. Only
                // exactly one distinct result sets the category; none or several leave the earlier
                // value.
                string[] found = Regex.Matches(segment, "方矩管|矩形管|方管|圆钢|钢板|圆管|H型钢|角钢|槽钢|工字钢").Cast<Match>()
                    .Select(x => SteelSectionSpec.Canonical(x.Value)).Distinct().ToArray();
                if (found.Length == 1) category = found[0];
            }
            // Without a 品名/品种 label, a known category stands in as the product passed to the
            // validator.
            if (product.Length == 0 && category != "自动识别") product = category;
            // 行内上下文只作为辅助提示，同一行提供的品种或缺失品名仍需由本准确校验器审核。
            SteelSectionSpec parsed = SteelSectionSpec.Parse(spec, "", product);
            // A size whose category the validator cannot place is kept only if it has 2 to 4
            // dimensions and also parses as 方管. For example, "50x50x3" splits into 3 parts and is
            // then retried as a square tube. Any other error drops the match.
            if (parsed.Error != null && parsed.Error.StartsWith("品类不明")) {
                int parts = Regex.Split(spec, @"\s*[*xX×]\s*").Length;
                if (parts < 2 || parts > 4) continue;
                if (SteelSectionSpec.Parse(spec, "方管", "").Error != null) continue;
            } else if (parsed.Error != null) continue;
            if (spec.Length > 80) continue;
            // Original keeps the whole raw line, not just the segment, for display alongside the
            // parsed size.
            rows.Add(new ImportedSteelSpec { Spec = spec, Original = raw,
                Source = source + " · 第" + line + "行", Category = category,
                Product = product, Material = material });
            // The check runs after adding, so exactly 200 rows pass and the 201st aborts
            // everything.
            if (rows.Count > MaxRows)
                throw new InvalidOperationException("识别超过200条安全上限，整批未替换；请拆分文件后重试。");
        } }} return rows;
    }
    static string Field(string text, string names) {
        // names is inserted into the pattern as an alternation, e.g. "品名|品种". The value is 1 to 30
        // characters without spaces, commas, semicolons, pipes or tabs, and it must end at a
        // delimiter or the string end. A longer value therefore does not match at that label, and
        // "材质：Q235B，" yields "Q235B".
        Match field = Regex.Match(text, "(?:" + names + @")\s*[:：]\s*(?<v>[^\s,，;；|\t]{1,30})(?=$|[\s,，;；|])");
        return field.Success ? field.Groups["v"].Value : "";
    }
    /// <summary>受控的文件读取入口：限制大小后按扩展名读取文本、OOXML 或图片。</summary>
    internal static List<ImportedSteelSpec> Read(string path, System.Threading.CancellationToken token) {
            // The path is made absolute first, so the size check and the reader both use the same
            // resolved file.
            path = Path.GetFullPath(path); token.ThrowIfCancellationRequested();
            FileInfo info = new FileInfo(path);
            // The size limit is checked on the file on disk before any reading or unpacking
            // starts.
            if (!info.Exists || info.Length > MaxFile)
                throw new InvalidOperationException("文件不存在或超过16MB安全上限，原输入未更改。");
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string body;
            // Text files must decode as strict UTF-8; invalid bytes make the decoder throw. A
            // byte-order mark may still switch the reader to the encoding it names.
            if (new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(ext))
                body = ReadImage(path, token);
            else if (new[] { ".txt", ".csv", ".tsv" }.Contains(ext))
                using (FileStream stream = File.OpenRead(path))
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
                    body = ReadBounded(reader, token);
            else if (ext == ".xlsx" || ext == ".docx")
                body = ReadOffice(path, ext, token);
            else throw new InvalidOperationException("不支持此格式。支持PNG/JPG/BMP、UTF-8或带BOM的TXT/CSV/TSV、XLSX、DOCX；PDF尚无可靠本地解析，请另存文本或图片。旧XLS/DOC、加密文件及其他格式不支持。");
            // The source label marks OCR results as possibly wrong, and Parse appends the line
            // number to it.
            return Parse(body, Path.GetFileName(path) + (new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(ext) ? "（本地OCR，可能有误）" : "（本地文件）"), token);
    }
    static string ReadBounded(TextReader reader, System.Threading.CancellationToken token) {
            StringBuilder output = new StringBuilder(); char[] buffer = new char[4096]; int count;
            while ((count = reader.Read(buffer, 0, buffer.Length)) > 0) {
            token.ThrowIfCancellationRequested();
            // The limit is checked before appending, so the builder never holds more than MaxText
            // characters.
            if (output.Length + count > MaxText) throw new InvalidOperationException("读取文本超过2M字符安全上限，整批未导入。");
            output.Append(buffer, 0, count);
        } return output.ToString();
    }
    static XDocument Xml(ZipArchiveEntry entry, System.Threading.CancellationToken token) {
            if (entry == null) throw new InvalidOperationException("文档缺少必要XML，不能导入。");
            token.ThrowIfCancellationRequested();
            // DTDs are refused and no external resolver is used, so entries are parsed as plain
            // XML only. Each document is capped at 8M characters.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8L * 1024 * 1024 };
            using (Stream stream = entry.Open()) using (XmlReader reader = XmlReader.Create(stream, settings))
            return XDocument.Load(reader, LoadOptions.None);
    }
    static string ReadOffice(string path, string ext, System.Threading.CancellationToken token) {
            StringBuilder output = new StringBuilder();
            // Each appended value counts one extra character for its line break against the
            // MaxText budget.
            Action<string> add = value => { token.ThrowIfCancellationRequested(); if (output.Length + value.Length + 1 > MaxText) throw new InvalidOperationException("文档可读文本超过2M字符，整批未导入。"); output.AppendLine(value); };
            using (FileStream archiveStream = File.OpenRead(path))
        using (ZipArchive archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, false)) {
            // All entries are vetted against declared sizes before any XML is parsed. Duplicate
            // names, any entry over 8 MB, or a running total over MaxExpanded abort the import.
            if (archive.Entries.Count > 2048) throw new InvalidOperationException("ZIP条目超过2048安全上限。");
            long expanded = 0; HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZipArchiveEntry entry in archive.Entries) {
                token.ThrowIfCancellationRequested();
                if (!names.Add(entry.FullName) || entry.Length > 8L * 1024 * 1024 || (expanded += entry.Length) > MaxExpanded)
                    throw new InvalidOperationException("ZIP重复条目或展开量超过安全上限（单项8MB、总32MB）。");
            }
            if (ext == ".docx") {
                XNamespace word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                XDocument document = Xml(archive.GetEntry("word/document.xml"), token);
                // Each Word paragraph becomes one line. Text runs are concatenated in document
                // order, tabs become "\t" and line breaks "\n", so Parse sees a break inside a
                // paragraph as a new line.
                foreach (XElement paragraph in document.Descendants(word + "p"))
                    add(string.Concat(paragraph.Descendants().Where(x => x.Name == word + "t" || x.Name == word + "tab" || x.Name == word + "br")
                        .Select(x => x.Name == word + "t" ? x.Value : x.Name == word + "tab" ? "\t" : "\n").ToArray()));
            } else {
                XNamespace sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                XNamespace rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                XNamespace package = "http://schemas.openxmlformats.org/package/2006/relationships";
                List<string> strings = new List<string>();
                ZipArchiveEntry sharedEntry = archive.GetEntry("xl/sharedStrings.xml");
                // Shared strings keep their file order because cells refer to them by position.
                // Rich-text runs inside one item are joined into one string.
                if (sharedEntry != null) foreach (XElement item in Xml(sharedEntry, token).Descendants(sheet + "si"))
                    strings.Add(string.Concat(item.Descendants(sheet + "t").Select(x => x.Value).ToArray()));
                XDocument workbook = Xml(archive.GetEntry("xl/workbook.xml"), token), relationships = Xml(archive.GetEntry("xl/_rels/workbook.xml.rels"), token);
                foreach (XElement item in workbook.Descendants(sheet + "sheet")) {
                    string id = (string)item.Attribute(rel + "id");
                    // Sheets are resolved through the workbook relationships by r:id.
                    // SingleOrDefault also throws if two relationships share the Id.
                    XElement relation = relationships.Descendants(package + "Relationship").SingleOrDefault(x => (string)x.Attribute("Id") == id);
                    if (relation == null || (string)relation.Attribute("TargetMode") == "External") throw new InvalidOperationException("不支持外部工作表关系。");
                    string target = ((string)relation.Attribute("Target") ?? "").Replace('\\', '/');
                    // A target is normalised to an archive path, e.g. "/xl/worksheets/sheet1.xml"
                    // and "worksheets/sheet1.xml" both become "xl/worksheets/sheet1.xml".
                    target = target.StartsWith("/xl/", StringComparison.Ordinal) ? target.Substring(1) : "xl/" + target;
                    // Only a single file directly under xl/worksheets is read, so a relationship
                    // cannot point the reader at other archive entries.
                    if (target.Contains("..") || !Regex.IsMatch(target, "^xl/worksheets/[^/]+\\.xml$")) throw new InvalidOperationException("工作表路径不受支持。");
                    // The sheet header line has no size pattern, so it only separates sheets for
                    // anyone reading Original.
                    add("【工作表：" + (string)item.Attribute("name") + "】");
                    foreach (XElement row in Xml(archive.GetEntry(target), token).Descendants(sheet + "row")) {
                        List<string> values = new List<string>();
                        // A formula cell gives its cached text result (t="str"). Numeric and
                        // other untyped cells add "", which keeps their position.
                        foreach (XElement cell in row.Elements(sheet + "c")) {
                            string type = (string)cell.Attribute("t"), value = "";
                            if (type == "inlineStr") value = string.Concat(cell.Descendants(sheet + "t").Select(x => x.Value).ToArray());
                            else if (type == "s") { int idx; if (!int.TryParse((string)cell.Element(sheet + "v"), out idx) || idx < 0 || idx >= strings.Count) throw new InvalidOperationException("共享字符串索引无效。"); value = strings[idx]; }
                            else if (type == "str") value = (string)cell.Element(sheet + "v") ?? "";
                            values.Add(value);
                        }
                        // A row becomes one tab-joined line. Parse splits segments only at ; ； |,
                        // so a "品名：…" cell anywhere in the row labels every size in it. Cells
                        // missing from sparse row XML are not padded.
                        add(string.Join("\t", values.ToArray()));
                    }
                }
            }
        }
            return output.ToString();
    }
    /// <summary>释放嵌入式 PowerShell OCR 组件并用它读取本地图片。</summary>
    internal static string ReadImage(string path, System.Threading.CancellationToken token) {
            // A fresh GUID-named folder keeps parallel imports from sharing a helper file.
            string directory = Path.Combine(Path.GetTempPath(), "SteelSpecOcr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory); string helper = Path.Combine(directory, "SteelSpecOcr.ps1");
            try {
                using (Stream stream = typeof(SteelSpecImporter).Assembly.GetManifestResourceStream("SteelSpecOcr"))
                {
                if (stream == null) throw new InvalidOperationException("缺少嵌入式本地OCR组件SteelSpecOcr；原输入未更改。");
                byte[] bytes; using (MemoryStream copied = new MemoryStream()) { stream.CopyTo(copied); bytes = copied.ToArray(); }
                // CreateNew fails rather than overwriting if a file with that name already exists.
                using (FileStream helperStream = new FileStream(helper, FileMode.CreateNew, FileAccess.Write, FileShare.None)) helperStream.Write(bytes, 0, bytes.Length);
                // The file is read back and its SHA-256 compared with the resource bytes, so a
                // helper changed between writing and running is not executed.
                using (var sha = System.Security.Cryptography.SHA256.Create()) using (FileStream written = File.OpenRead(helper))
                if (!sha.ComputeHash(bytes).SequenceEqual(sha.ComputeHash(written))) throw new InvalidOperationException("本地OCR组件完整性校验失败。");
                }
                return RunImageHelper(path, helper, token);
            } finally {
                // Cleanup errors are swallowed so they cannot replace the OCR result or the
                // original exception. Directory.Delete is non-recursive and removes the folder
                // only when it is empty.
                try { if (File.Exists(helper)) File.Delete(helper); Directory.Delete(directory); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
    }
    static string RunImageHelper(string path, string helper, System.Threading.CancellationToken token) {
            // PowerShell is taken from the system folder by full path instead of being looked up
            // on PATH.
            string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
            if (!File.Exists(powerShell)) throw new InvalidOperationException("本地OCR需要Windows 10/11及系统Windows PowerShell 5；Windows 7/8不支持。");
            ProcessStartInfo info = new ProcessStartInfo(powerShell, "-NoLogo -NoProfile -NonInteractive -File \"" + helper + "\"") {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
            };
            using (Process process = new Process { StartInfo = info }) {
                StringBuilder output = new StringBuilder(); bool excessive = false; object gate = new object();
                // Stdout lines are appended without separators, so a JSON reply spread over
                // several lines is rejoined. Overflow only sets a flag here, and the polling
                // thread raises the error.
                process.OutputDataReceived += (sender, e) => { if (e.Data == null) return; lock (gate) { if (output.Length + e.Data.Length > MaxText) excessive = true; else output.Append(e.Data); } };
                // Stderr is read and discarded so the child cannot stall on a full error pipe.
                process.ErrorDataReceived += (sender, e) => { };
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                try {
                    // The request is a single object such as {"path":"C:\\img\\a.png"}.
                    string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { path });
                    // 非ASCII字符转义为\uXXXX，使路径经重定向输入传给OCR组件时不受编码影响。
                    json = Regex.Replace(json, "[^\\u0000-\\u007f]", m => "\\u" + ((int)m.Value[0]).ToString("x4", CultureInfo.InvariantCulture));
                    // Closing stdin tells the script that the request is complete.
                    process.StandardInput.WriteLine(json); process.StandardInput.Close();
                    Stopwatch timer = Stopwatch.StartNew();
                    // Polls every 100 ms so cancellation, output overflow and the 45-second limit
                    // are noticed while the child runs.
                    while (!process.WaitForExit(100)) {
                        token.ThrowIfCancellationRequested(); lock (gate) if (excessive) throw new InvalidOperationException("OCR输出超限。");
                        if (timer.ElapsedMilliseconds > 45000) throw new System.TimeoutException("本地OCR超过45秒，已取消，原输入未更改。");
                    }
                    // The untimed wait lets the asynchronous output handlers finish before the
                    // collected text is read.
                    process.WaitForExit();
                    token.ThrowIfCancellationRequested();
                    string raw; lock (gate) { if (excessive) throw new InvalidOperationException("OCR输出超限。"); raw = output.ToString(); }
                    var response = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaxText }.DeserializeObject(raw) as Dictionary<string, object>;
                    // ok must be a JSON boolean true and the exit code must be 0; a string "true"
                    // fails this test.
                    if (process.ExitCode != 0 || response == null || !response.ContainsKey("ok") || !object.Equals(response["ok"], true))
                        throw new InvalidOperationException("本地OCR不可用或图片读取失败。需要Windows 10/11内置OCR与已安装的识别语言；不联网下载，不支持Windows 7/8。请转为TXT或核对图片格式/尺寸。");
                    return Convert.ToString(response["text"]);
                } finally {
                    // Whatever made the try block exit, a still-running child is killed and given
                    // up to 3 seconds to end.
                    if (!process.HasExited) { try { process.Kill(); process.WaitForExit(3000); } catch (InvalidOperationException) { } }
                }
            }
    }
    /// <summary>
    /// Matches sizes not preceded by a letter, digit, dot or sign. Forms are: a number before 圆钢; 2
    /// to 4 dimensions joined by * x X × with an optional H/L/Φ prefix (e.g. "H200*100*5.5*8"); Φ
    /// with one number; 槽/工 or 槽钢/工字钢 with a number and optional a–c suffix. A trailing mm or 毫米
    /// stays outside the spec group. The match must then be followed by 圆钢/钢板, or by no letter,
    /// digit, dot or further separator.
    /// </summary>
    static readonly Regex Candidates = new Regex(@"(?<![\p{L}\p{N}.+\-])(?<spec>\d+(?:\.\d+)?(?=圆钢)|[HhLlΦφØø]?\d+(?:\.\d+)?(?:\s*[*xX×]\s*\d+(?:\.\d+)?){1,3}|[ΦφØø]\d+(?:\.\d+)?|[槽工]\s*\d+(?:\.\d+)?[a-cA-C]?|(?:槽钢|工字钢)\s*[:：]?\s*\d+(?:\.\d+)?[a-cA-C]?)(?:\s*(?:[mM][mM]|毫米))?(?:(?=圆钢|钢板)|(?![\p{L}\p{N}.]|\s*[*xX×]))", RegexOptions.CultureInvariant);
}
