// Stand-in for the three steel-stock websites and the update server that SteelStockSearch talks to.
// It is an HTTP proxy on 127.0.0.1 that accepts CONNECT only for those four hosts on port 443,
// answers TLS itself with a certificate from a test CA, and serves each host from stubs/data.
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class StubServer {
    static readonly string[] Hosts = { "www.wfggw.cn", "api.mysteelpipe.com", "www.dqzgg.com", "download.updates.example" };
    static readonly object Sync = new object();
    static string data;
    static JsonNode accounts, listings, stock;
    static readonly Dictionary<string, string> Sessions = new Dictionary<string, string>();
    static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
    static X509Certificate2 certificate;

    static int Main(string[] args) {
        if (args.Length != 3) { Console.Error.WriteLine("usage: StubServer PORT DATA-FOLDER RUN-FOLDER"); return 2; }
        data = args[1];
        accounts = Load("accounts.json"); listings = Load("listings.json"); stock = Load("stock.json");
        certificate = Certificates(args[2]);
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0], CultureInfo.InvariantCulture));
        listener.Start();
        Console.WriteLine("stand-in listening on 127.0.0.1:" + args[0]);
        while (true) { TcpClient client = listener.AcceptTcpClient(); _ = Task.Run(() => Serve(client)); }
    }

    static JsonNode Load(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, name)));

    // The test CA is made once per run folder and kept there (ca.pfx, ca.crt); the server certificate is new each start.
    static X509Certificate2 Certificates(string run) {
        string pfx = Path.Combine(run, "ca.pfx");
        X509Certificate2 ca;
        if (File.Exists(pfx)) ca = X509CertificateLoader.LoadPkcs12FromFile(pfx, null, X509KeyStorageFlags.Exportable);
        else {
            using RSA caKey = RSA.Create(2048);
            var request = new CertificateRequest("CN=SteelStockSearch stand-in test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes(pfx, ca.Export(X509ContentType.Pkcs12));
        }
        File.WriteAllText(Path.Combine(run, "ca.crt"), ca.ExportCertificatePem());
        RSA key = RSA.Create(2048);
        var leaf = new CertificateRequest("CN=www.wfggw.cn", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder(); foreach (string host in Hosts) names.AddDnsName(host);
        leaf.CertificateExtensions.Add(names.Build());
        leaf.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        leaf.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        byte[] serial = RandomNumberGenerator.GetBytes(12); serial[0] &= 0x7f;
        using X509Certificate2 signed = leaf.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), serial);
        return X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
    }

    static async Task Serve(TcpClient client) {
        using (client) {
            try {
                NetworkStream network = client.GetStream();
                var (line, _, _) = await ReadHead(network);
                Match connect = Regex.Match(line ?? "", @"^CONNECT ([^ :]+):(\d+) HTTP/1\.[01]$");
                if (!connect.Success || connect.Groups[2].Value != "443" || !Hosts.Contains(connect.Groups[1].Value)) {
                    await Write(network, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); return;
                }
                await Write(network, "HTTP/1.1 200 Connection established\r\n\r\n");
                using var tls = new SslStream(network);
                await tls.AuthenticateAsServerAsync(certificate);
                string host = connect.Groups[1].Value;
                while (true) {
                    var (request, headers, body) = await ReadHead(tls, true);
                    if (request == null) return;
                    string[] parts = request.Split(' ');
                    Console.WriteLine(host + " " + parts[0] + " " + parts[1]);
                    Response response;
                    try { lock (Sync) response = Route(host, parts[0], parts[1], headers, body); }
                    catch (Exception ex) { response = new Response(500, "text/plain", ex.Message); }
                    var head = new StringBuilder("HTTP/1.1 " + response.Status + " " + ((HttpStatusCode)response.Status) + "\r\n");
                    byte[] bytes = Encoding.UTF8.GetBytes(response.Body);
                    head.Append("Content-Type: " + response.Type + "; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\n");
                    foreach (var header in response.Headers) head.Append(header.Key + ": " + header.Value + "\r\n");
                    head.Append("\r\n");
                    await Write(tls, head.ToString()); await tls.WriteAsync(bytes); await tls.FlushAsync();
                }
            } catch (IOException) { } catch (AuthenticationException) { } catch (ObjectDisposedException) { }
        }
    }

    static Task Write(Stream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    // Reads a request line and headers; with a body, answers Expect: 100-continue and reads Content-Length bytes.
    static async Task<(string, Dictionary<string, string>, string)> ReadHead(Stream stream, bool withBody = false) {
        var raw = new List<byte>();
        var one = new byte[1];
        while (raw.Count < 4 || raw[^1] != '\n' || raw[^2] != '\r' || raw[^3] != '\n' || raw[^4] != '\r') {
            if (await stream.ReadAsync(one) == 0) return (null, null, null);
            raw.Add(one[0]);
        }
        string[] lines = Encoding.UTF8.GetString(raw.ToArray()).Split("\r\n");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1)) { int colon = line.IndexOf(':'); if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim(); }
        string body = "";
        if (withBody) {
            if (headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase)) await Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            int length = headers.TryGetValue("Content-Length", out string text) ? int.Parse(text, CultureInfo.InvariantCulture) : 0;
            var buffer = new byte[length]; int read = 0;
            while (read < length) { int count = await stream.ReadAsync(buffer.AsMemory(read)); if (count == 0) return (null, null, null); read += count; }
            body = Encoding.UTF8.GetString(buffer);
        }
        return (lines[0], headers, body);
    }

    sealed class Response {
        internal int Status; internal string Type, Body; internal Dictionary<string, string> Headers = new Dictionary<string, string>();
        internal Response(int status, string type, string body) { Status = status; Type = type; Body = body; }
    }
    static Response Html(string body) => new Response(200, "text/html", "<!DOCTYPE html><html><head><title>聊城钢管现货网</title></head><body>" + body + "</body></html>");
    static Response Json(object value) => new Response(200, "application/json", JsonSerializer.Serialize(value));
    static Response Redirect(string location) { var r = new Response(302, "text/html", ""); r.Headers["Location"] = location; return r; }

    static Response Route(string host, string method, string target, Dictionary<string, string> headers, string body) {
        string path = target.Split('?')[0];
        Dictionary<string, string> query = Form(target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "");
        switch (host) {
            case "www.wfggw.cn": return Wfggw(method, path, query, headers, body);
            case "api.mysteelpipe.com": return Myssp(path, headers, body);
            case "www.dqzgg.com": return method == "POST" && path == "/api/search/data" ? Dqz(Form(body)) : new Response(404, "text/plain", "");
            default: return path == "/update.json" ? new Response(200, "application/json", File.ReadAllText(Path.Combine(data, "update.json")).Trim()) : new Response(404, "text/plain", "");
        }
    }

    static Dictionary<string, string> Form(string text) {
        var values = new Dictionary<string, string>();
        foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            string[] kv = pair.Split('=', 2);
            values[Uri.UnescapeDataString(kv[0].Replace('+', ' '))] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
        }
        return values;
    }

    static string Now() => DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    static string Get(JsonNode row, string key) => row[key]?.GetValue<string>() ?? "";
    static IEnumerable<JsonNode> Rows(string site) => stock[site].AsArray();
    static decimal[] Numbers(string spec) => Regex.Split(spec.Replace("Φ", "").Replace("φ", ""), @"\s*[×xX*]\s*").Select(x => decimal.TryParse(x, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : -1).ToArray();
    static bool Is(decimal value, string wanted) => wanted.Length == 0 || decimal.TryParse(wanted, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal w) && value == w;
    // A square or rectangular size matches its two sides in either order.
    static bool Sides(decimal[] n, string a, string b) => n.Length >= 2 && (Is(n[0], a) && Is(n[1], b) || Is(n[1], a) && Is(n[0], b));
    static bool Has(string text, string wanted) => string.IsNullOrEmpty(wanted) || text.Contains(wanted, StringComparison.OrdinalIgnoreCase);
    static string Square(string product) => product.Replace("方矩管", "方管").Replace("矩形管", "方管");
    static string Alias(string product) => product == "方管" || product == "矩形管" ? "方矩管" : product;

    // www.wfggw.cn: a cookie session after a form login; the user's own listing; search pages of three rows.
    static Response Wfggw(string method, string path, Dictionary<string, string> query, Dictionary<string, string> headers, string body) {
        string user = null;
        if (headers.TryGetValue("Cookie", out string cookie)) { Match sid = Regex.Match(cookie, @"(?:^|;\s*)sid=([0-9a-f]+)"); if (sid.Success) Sessions.TryGetValue(sid.Groups[1].Value, out user); }
        const string login = "<h1>会员登录</h1><form action=\"/User/Login\" method=\"post\"><input name=\"UserName\"><input type=\"password\" name=\"Password\"><button>登录</button></form>";
        if (path == "/User/Login" && method == "POST") {
            Dictionary<string, string> form = Form(body);
            JsonNode account = accounts["wfggw"].AsArray().FirstOrDefault(a => Get(a, "user") == form.GetValueOrDefault("UserName") && Get(a, "password") == form.GetValueOrDefault("Password"));
            if (account == null) return Html("<p>账号或密码错误</p>" + login);
            string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(); Sessions[id] = Get(account, "user");
            Response moved = Redirect("/User/D"); moved.Headers["Set-Cookie"] = "sid=" + id + "; Path=/; HttpOnly"; return moved;
        }
        if (path == "/User/Login") return Html(login);
        if (path == "/User/LogOut") { if (cookie != null) Sessions.Remove(Regex.Match(cookie, @"sid=([0-9a-f]+)").Groups[1].Value); return Redirect("/User/Login"); }
        if (path == "/User/D") {
            if (user == null) return Html(login);
            string token = Get(accounts["wfggw"].AsArray().First(a => Get(a, "user") == user), "token");
            var table = new StringBuilder("<table><tr><th>资源</th><th>更新时间</th></tr>");
            foreach (JsonNode item in listings["wfggw"][user].AsArray()) table.Append("<tr><td>" + WebUtility.HtmlEncode(Get(item, "title")) + "</td><td>" + Get(item, "time") + "</td></tr>");
            return Html("<p>欢迎，" + WebUtility.HtmlEncode(user) + " <a href=\"/User/LogOut\">退出</a></p>" + table + "</table><a href=\"javascript:;\" onclick=\"RefreshRes();\">一键刷新资源</a>"
                + "<script>function RefreshRes(){ $.ajax({url:'/User/RefreshUserRes',data:{User:'" + token + "'},cache:false,type:'post',success:function(d){ location.reload(); }}); }</script>");
        }
        if (path == "/User/RefreshUserRes" && method == "POST") {
            JsonNode account = user == null ? null : accounts["wfggw"].AsArray().FirstOrDefault(a => Get(a, "user") == user && Get(a, "token") == Form(body).GetValueOrDefault("User"));
            if (account == null) return Json(new { code = 1, msg = "刷新失败" });
            foreach (JsonNode item in listings["wfggw"][user].AsArray()) item["time"] = Now();
            return Json(new { code = 0 });
        }
        if (path == "/Resources/Search") {
            if (user == null) return Redirect("/User/Login");
            bool square = query.ContainsKey("p");
            IEnumerable<JsonNode> found = Rows("wfggw").Where(r => square
                ? Square(Get(r, "product")).Contains(Square(query["p"])) && Sides(Numbers(Get(r, "spec")), query.GetValueOrDefault("g0", ""), query.GetValueOrDefault("g1", ""))
                : Has(Get(r, "product"), query.GetValueOrDefault("title")) && Numbers(Get(r, "spec")) is var m && m.Length == 2 && Is(m[0], query.GetValueOrDefault("koujing", "")) && Is(m[1], query.GetValueOrDefault("bihou", ""))
                    && Has(Get(r, "material"), query.GetValueOrDefault("material")) && Has(Get(r, "company"), query.GetValueOrDefault("editor")) && (query.GetValueOrDefault("ClassID") != "0" || Get(r, "type") == "现"));
            List<JsonNode> all = found.ToList();
            int page = int.TryParse(query.GetValueOrDefault("page"), out int p) && p > 0 ? p : 1, pages = (all.Count + 2) / 3;
            if (all.Count == 0) return Html("<h2>搜索结果</h2><p>没有找到相关资源</p><div class=\"pager\">页次：1/0页</div>");
            var html = new StringBuilder("<h2>搜索结果</h2><table><tr><th>类型</th><th>品种</th><th>产地</th><th>规格</th><th>材质</th><th>数量</th><th>价格</th><th>商家</th><th>仓库</th><th>更新时间</th></tr>");
            foreach (JsonNode r in all.Skip((page - 1) * 3).Take(3)) {
                string company = JsonSerializer.Serialize(new { i = Get(r, "company"), l = Get(r, "phone"), h = Get(r, "mobile") });
                html.Append("<tr class=\"list\" data-json='" + company + "'>");
                foreach (string key in new[] { "type", "product", "origin", "spec", "material", "qty", "price" }) html.Append("<td>" + WebUtility.HtmlEncode(Get(r, key)) + "</td>");
                html.Append("<td><a href=\"/Company/Resources/" + Get(r, "companyId") + "\">" + WebUtility.HtmlEncode(Get(r, "company")) + "</a></td><td>" + WebUtility.HtmlEncode(Get(r, "warehouse")) + "</td><td>" + Get(r, "updated") + "</td></tr>");
            }
            html.Append("</table><div class=\"pager\">页次：" + page + "/" + pages + "页");
            if (page < pages) { query["page"] = (page + 1).ToString(CultureInfo.InvariantCulture); html.Append(" <a href=\"/Resources/Search?" + WebUtility.HtmlEncode(string.Join("&", query.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value)))) + "\">下一页</a>"); }
            return Html(html + "</div>");
        }
        return new Response(404, "text/html", "");
    }

    // api.mysteelpipe.com: JSON in and out; a token per chosen company in the Dobo-Auth header.
    static Response Myssp(string path, Dictionary<string, string> headers, string body) {
        JsonNode request = body.Length == 0 ? new JsonObject() : JsonNode.Parse(body);
        object Refuse(string message) => new { code = "401", msg = message };
        if (path == "/dobo-auth/logFront" || path == "/dobo-auth/token") {
            JsonNode account = accounts["myssp"].AsArray().FirstOrDefault(a => Get(a, "account") == (string)request["account"] && Get(a, "password") == (string)request["password"]);
            if (account == null) return Json(Refuse("账号或密码错误"));
            if (path == "/dobo-auth/logFront") return Json(new { code = "200", data = account["companies"] });
            string compId = request["compId"]?.ToString();
            if (!account["companies"].AsArray().Any(c => Get(c, "compId") == compId)) return Json(Refuse("公司不属于此账号"));
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)); Tokens[token] = compId;
            return Json(new { code = "200", data = new { compId, accessToken = token } });
        }
        Match bearer = Regex.Match(headers.GetValueOrDefault("Dobo-Auth", ""), "^bearer (.+)$");
        if (!bearer.Success || !Tokens.TryGetValue(bearer.Groups[1].Value, out string company)) return Json(Refuse("登录已失效"));
        if (path == "/home/findPageIsComp") { JsonArray own = listings["myssp"][company].AsArray(); return Json(new { code = "200", data = new { list = own, total = own.Count } }); }
        if (path == "/upload/updateAllDate/" + company) { foreach (JsonNode item in listings["myssp"][company].AsArray()) item["updateAt"] = Now(); return Json(new { code = "200", data = true }); }
        if (path == "/home/page") {
            string S(string key) => request[key]?.ToString() ?? "";
            int size = int.TryParse(S("customerSize"), out int c) && c > 0 && c <= 50 ? c : 50, current = int.TryParse(S("current"), out int q) && q > 0 ? q : 1;
            List<JsonNode> all = Rows("myssp").Where(r => Has(Alias(Get(r, "product")), Alias(S("name"))) && Has(Get(r, "material"), S("steelGrade")) && Has(Get(r, "origin"), S("origin")) && Has(Get(r, "company"), S("supplier")) && Numbers(Get(r, "spec")) is var n && n.Length > 0
                && (S("long").Length > 0 ? Sides(n, S("long"), S("width"))
                    : S("diameter").Length > 0 ? n.Length == 1 && Is(n[0], S("diameter"))
                    : n.Length == 2 && Is(n[0], S("specifications")) && Is(n[1], S("size")))).ToList();
            var list = all.Skip((current - 1) * size).Take(size).Select(r => new { compId = Get(r, "companyId"), supplier = Get(r, "company"), specifications = Get(r, "spec"), name = Get(r, "product"), steelGrade = Get(r, "material"), origin = Get(r, "origin"), num = Get(r, "qty"), contactIn = Get(r, "phone"), contactPhone = Get(r, "mobile"), updateAt = Get(r, "updated"), warehouseLocation = Get(r, "warehouse") });
            return Json(new { code = "200", data = new { list, total = all.Count, size, current } });
        }
        return Json(new { code = "404", msg = "未知接口" });
    }

    // www.dqzgg.com: the public inventory list, three rows a page.
    static Response Dqz(Dictionary<string, string> form) {
        if (form.GetValueOrDefault("type") != "inventory_list" || !form.ContainsKey("json")) return Json(new { code = 400, msg = "参数错误" });
        JsonNode f = JsonNode.Parse(form["json"]);
        string S(string key) => f[key]?.ToString() ?? "";
        decimal[] wanted = S("inventory_spec").Length == 0 ? new decimal[0] : Numbers(S("inventory_spec"));
        List<JsonNode> all = Rows("dqz").Where(r => Has(Alias(Get(r, "product")), S("product_id")) && Has(Get(r, "material"), S("inventory_material")) && Has(Get(r, "origin"), S("inventory_producing_area")) && Has(Get(r, "company"), S("inventory_factory_show_name"))
            && Numbers(Get(r, "spec")) is var n && (S("inventory_spec").Length == 0 ? true : !Regex.IsMatch(S("inventory_spec"), @"^[\d.Φφ*×xX\s]+$") ? Get(r, "spec") == S("inventory_spec") : n.Length >= wanted.Length && wanted.Select((w, i) => n[i] == w).All(x => x))).ToList();
        int page = int.TryParse(form.GetValueOrDefault("pageNo"), out int p) && p > 0 ? p : 1;
        var list = all.Skip((page - 1) * 3).Take(3).Select(r => new Dictionary<string, string> {
            ["factory_id"] = Get(r, "companyId"), ["factory_show_name"] = Get(r, "company"), ["inventory_spec"] = Get(r, "spec"), ["inventory_name"] = Get(r, "product"), ["inventory_material"] = Get(r, "material"),
            ["inventory_producing_area"] = Get(r, "origin"), ["inventory_piece"] = Get(r, "qty"), ["inventory_price"] = Get(r, "price"), ["factory_tel"] = Get(r, "phone"), ["factory_contact"] = Get(r, "mobile"),
            ["inventory_add_time"] = new DateTimeOffset(DateTime.ParseExact(Get(r, "updated"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), TimeSpan.FromHours(8)).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) });
        return Json(new { code = 200, data = new { list, pageCount = (all.Count + 2) / 3, rowCount = all.Count } });
    }
}
