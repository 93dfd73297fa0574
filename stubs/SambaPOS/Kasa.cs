// STAND-IN: the POS program's side (SambaPOS 5), which cannot be had here. Runs the SQL Server stand-in
// (Tds.cs, over the SQLite file of Veritabani.cs) and the POS Messaging Server: POST /Token (password grant
// against Users and GraphqlClients) and POST /api/graphql, whose mutations are carried out for real on the
// same database. Its own calls act as the cashier would at the POS: POST /kasa/iptal {ticketId, neden},
// POST /kasa/kapat {ticketId}, POST /kasa/kurye {ticketId, ad}, POST /kasa/gun {acik}, GET /kasa/yazdirilanlar.
// Run: mono stubs/SambaPOS/bin/Debug/net48/SambaPOS.exe -sqlport:14330 -mesajport:9000 -db:DIR/samba.db
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SambaPOS
{
    public class KasaSunucu
    {
        public const string Kullanici = "sa", Sifre = "Samba.123", VeritabaniAdi = "SambaPOS5";
        public readonly Veritabani Db;
        public readonly TdsSunucu Sql;
        readonly HttpListener _l = new HttpListener();
        readonly JavaScriptSerializer _js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly Dictionary<string, string> _tokenlar = new Dictionary<string, string>();
        readonly Dictionary<string, Terminal> _terminaller = new Dictionary<string, Terminal>();
        public readonly List<Dictionary<string, object>> Yazdirilanlar = new List<Dictionary<string, object>>();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        class Satir { public string Uid; public long UrunId; public string Ad, Porsiyon; public double Adet, Fiyat; public List<string[]> Etiket = new List<string[]>(); }
        class Bilet
        {
            public long Id; public List<Satir> Satirlar = new List<Satir>(); public List<string[]> Etiket = new List<string[]>(), Durum = new List<string[]>();
            public List<object[]> Hesap = new List<object[]>(), Varlik = new List<object[]>(); public string Not = ""; public double Odenen; public string OdemeTuru;
        }
        class Terminal { public string Kullanici, Tip, Departman, Ad; public Bilet Bilet; }

        public KasaSunucu(string dosya, int sqlPort, int mesajPort)
        {
            Db = new Veritabani(dosya, VeritabaniAdi);
            Sql = new TdsSunucu(sqlPort, Db, Kullanici, Sifre);
            _l.Prefixes.Add("http://127.0.0.1:" + mesajPort + "/");
        }

        public void Start()
        {
            Sql.Start(); _l.Start();
            new Thread(() => { while (_l.IsListening) { try { var c = _l.GetContext(); ThreadPool.QueueUserWorkItem(_ => Isle(c)); } catch { return; } } }) { IsBackground = true }.Start();
        }

        public void Stop() { Sql.Stop(); try { _l.Stop(); } catch { } }

        /// <summary>SambaSettings.txt: bağlantı dizesi ve mesaj sunucusu (MimeroPOS'un okuduğu biçimde).</summary>
        public static string Ayarlar(int sqlPort, int mesajPort)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<SettingsObject xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n"
                + "  <ConnectionString>data source=127.0.0.1," + sqlPort + ";initial catalog=" + VeritabaniAdi + ";user id=" + Kullanici + ";password=" + Sifre + "</ConnectionString>\r\n"
                + "  <MessagingServerName>127.0.0.1</MessagingServerName>\r\n  <MessagingServerPort>" + mesajPort + "</MessagingServerPort>\r\n  <StartMessagingClient>true</StartMessagingClient>\r\n</SettingsObject>\r\n";
        }

        // ------------------------------------------------------------------ HTTP
        void Isle(HttpListenerContext c)
        {
            int kod = 200; object y;
            try
            {
                string govde; using (var sr = new StreamReader(c.Request.InputStream, Encoding.UTF8)) govde = sr.ReadToEnd();
                string yol = c.Request.Url.AbsolutePath.TrimEnd('/');
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + c.Request.HttpMethod + " " + yol + " " + (govde.Length > 300 ? govde.Substring(0, 300) + "…" : govde));
                if (yol == "/Token") y = Token(govde, ref kod);
                else if (yol == "/api/graphql")
                {
                    string a = c.Request.Headers["Authorization"] ?? "", tok = a.StartsWith("Bearer ") ? a.Substring(7) : "";
                    lock (_tokenlar) if (!_tokenlar.ContainsKey(tok)) { kod = 401; y = O("message", "Authorization has been denied for this request."); goto yaz; }
                    // Only the query member of the request body is read. A variables object, which
                    // GraphQL over HTTP allows beside it, is ignored, and the parser cannot read
                    // $variable references in the text either.
                    var g = (Dictionary<string, object>)_js.DeserializeObject(govde);
                    // A field that throws turns the whole answer into data null with one error and
                    // drops the results of fields already run, whereas GraphQL keeps the other
                    // fields and nulls only the failed one. Database writes made by earlier
                    // mutations in the same request stay in place.
                    try { lock (Db.Kilit) y = O("data", Gql(Convert.ToString(g["query"]))); }
                    catch (Exception e) { y = O("errors", new object[] { O("message", e.Message) }, "data", null); }
                }
                else y = KendiCagri(yol, govde.Length > 0 ? (Dictionary<string, object>)_js.DeserializeObject(govde) : new Dictionary<string, object>());
            }
            catch (Exception e) { kod = 400; y = O("message", e.Message); }
        yaz:
            try
            {
                var b = Encoding.UTF8.GetBytes(_js.Serialize(y));
                c.Response.StatusCode = kod; c.Response.ContentType = "application/json; charset=utf-8"; c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
            }
            catch { }
        }

        static Dictionary<string, object> O(params object[] kv) { var d = new Dictionary<string, object>(); for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }

        object Token(string govde, ref int kod)
        {
            var f = govde.Split('&').Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2)
                .ToDictionary(x => Uri.UnescapeDataString(x[0]), x => Uri.UnescapeDataString(x[1].Replace('+', ' ')));
            Func<string, string> F = k => f.ContainsKey(k) ? f[k] : "";
            kod = 400;
            if (F("grant_type") != "password") return O("error", "unsupported_grant_type");
            if (Db.Tek("SELECT 1 FROM GraphqlClients WHERE Identifier = @p0 AND Active = 1", F("client_id")) == null) return O("error", "invalid_client");
            if (Db.Tek("SELECT 1 FROM Users WHERE Name = @p0 AND PinCode = @p1", F("username"), F("password")) == null)
                return O("error", "invalid_grant", "error_description", "The user name or password is incorrect.");
            string tok = Guid.NewGuid().ToString("N");
            lock (_tokenlar) _tokenlar[tok] = F("username");
            kod = 200;
            // expires_in is announced, but this stub keeps tokens in memory forever and never
            // checks their age, unlike an OAuth token server, which refuses a bearer token once it
            // has expired. The tokens are lost when the process restarts.
            return O("access_token", tok, "token_type", "bearer", "expires_in", 43200);
        }

        // ------------------------------------------------------------------ kasada elle yapılanlar
        object KendiCagri(string yol, Dictionary<string, object> g)
        {
            Func<string, string> S = k => g.ContainsKey(k) ? Convert.ToString(g[k], Inv) : "";
            lock (Db.Kilit)
            {
                if (yol == "/kasa/yazdirilanlar") return O("liste", Yazdirilanlar);
                if (yol == "/kasa/gun")
                {
                    if (g.ContainsKey("acik") && true.Equals(g["acik"])) Db.Sorgu("INSERT INTO WorkPeriods (StartDate, EndDate) VALUES (@p0, @p0)", Simdi());
                    else Db.Sorgu("UPDATE WorkPeriods SET EndDate = @p0 WHERE EndDate = StartDate", Simdi());
                    return O("ok", true);
                }
                long id = long.Parse(S("ticketId"));
                if (Db.Tek("SELECT Id FROM Tickets WHERE Id = @p0", id) == null) throw new Exception("Adisyon yok: " + id);
                if (yol == "/kasa/iptal")
                {
                    // kasiyer iptal eder: adisyon durumu İptal (nedeniyle), satırlar fiyat ve stok dışı
                    var d = Liste(Convert.ToString(Db.Tek("SELECT TicketStates FROM Tickets WHERE Id = @p0", id)));
                    d.RemoveAll(x => x[0] == "Status"); d.Add(new[] { "Status", "İptal", S("neden") });
                    Db.Sorgu("UPDATE Tickets SET TicketStates = @p0 WHERE Id = @p1", Durumlar(d), id);
                    Db.Sorgu("UPDATE Orders SET CalculatePrice = 0, DecreaseInventory = 0, OrderStates = @p0 WHERE TicketId = @p1", "[{\"SN\":\"Status\",\"S\":\"Void\"}]", id);
                }
                else if (yol == "/kasa/kapat") Db.Sorgu("UPDATE Tickets SET IsClosed = 1, RemainingAmount = 0 WHERE Id = @p0", id);
                else if (yol == "/kasa/kurye")
                    Db.Sorgu("INSERT INTO TicketEntities (Ticket_Id, EntityTypeId, EntityName) SELECT @p0, Id, @p1 FROM EntityTypes WHERE Name = 'Paketçiler'", id, S("ad"));
                else throw new Exception("Bilinmeyen çağrı: " + yol);
                return O("ok", true);
            }
        }

        static string Simdi() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv); }

        // SambaPOS'un JSON sütunları (Türkçe harfler kaçışsız)
        static string Js(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\""; }
        static string Etiketler(List<string[]> l) { return "[" + string.Join(",", l.Select(x => "{\"TN\":" + Js(x[0]) + ",\"TV\":" + Js(x[1]) + "}")) + "]"; }
        static string Durumlar(List<string[]> l) { return "[" + string.Join(",", l.Select(x => "{\"SN\":" + Js(x[0]) + ",\"S\":" + Js(x[1]) + (x.Length > 2 && x[2].Length > 0 ? ",\"SV\":" + Js(x[2]) : "") + "}")) + "]"; }

        List<string[]> Liste(string json)
        {
            if (string.IsNullOrEmpty(json)) return new List<string[]>();
            return ((object[])_js.DeserializeObject(json)).Cast<Dictionary<string, object>>().Select(d =>
                d.ContainsKey("TN") ? new[] { Convert.ToString(d["TN"]), Convert.ToString(d["TV"]) }
                    : new[] { Convert.ToString(d["SN"]), Convert.ToString(d["S"]), d.ContainsKey("SV") ? Convert.ToString(d["SV"]) : "" }).ToList();
        }

        // ------------------------------------------------------------------ GraphQL
        class Ayristirici
        {
            readonly string _s; int _i;
            public Ayristirici(string s) { _s = s; }
            void Bosluk() { while (_i < _s.Length && (char.IsWhiteSpace(_s[_i]) || _s[_i] == ',')) _i++; }
            public bool Bak(char c) { Bosluk(); return _i < _s.Length && _s[_i] == c; }
            public void Bekle(char c) { if (!Bak(c)) throw new Exception("GraphQL: '" + c + "' bekleniyor (" + _i + ")"); _i++; }
            /// <summary>
            /// Names may hold only letters, digits and underscores, so $variables, directives and #
            /// comments, all legal GraphQL, end in a parse error here.
            /// </summary>
            public string Ad() { Bosluk(); int b = _i; while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++; if (b == _i) throw new Exception("GraphQL: ad bekleniyor (" + _i + ")"); return _s.Substring(b, _i - b); }

            public object Deger()
            {
                Bosluk();
                char c = _s[_i];
                if (c == '"')
                {
                    var sb = new StringBuilder(); _i++;
                    while (_s[_i] != '"')
                    {
                        if (_s[_i] == '\\')
                        {
                            char e = _s[++_i];
                            if (e == 'u') { sb.Append((char)Convert.ToInt32(_s.Substring(_i + 1, 4), 16)); _i += 4; }
                            else sb.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e);
                        }
                        else sb.Append(_s[_i]);
                        _i++;
                    }
                    _i++; return sb.ToString();
                }
                if (c == '[') { _i++; var l = new List<object>(); while (!Bak(']')) l.Add(Deger()); _i++; return l; }
                if (c == '{') { _i++; var d = new Dictionary<string, object>(); while (!Bak('}')) { string k = Ad(); Bekle(':'); d[k] = Deger(); } _i++; return d; }
                if (c == '-' || char.IsDigit(c)) { int b = _i++; while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.' || _s[_i] == 'e' || _s[_i] == 'E' || _s[_i] == '-')) _i++; return double.Parse(_s.Substring(b, _i - b), Inv); }
                string a = Ad();
                return a == "true" ? true : a == "false" ? false : a == "null" ? null : (object)a;
            }

            /// <summary>Seçim kümesi: alan adı → alt seçim (yoksa null).</summary>
            public Dictionary<string, object> Secim()
            {
                var d = new Dictionary<string, object>();
                Bekle('{');
                while (!Bak('}')) { string a = Ad(); d[a] = Bak('{') ? Secim() : null; }
                _i++;
                return d;
            }
        }

        static object Yansit(object deger, Dictionary<string, object> secim)
        {
            if (secim == null || deger == null) return deger;
            if (deger is List<Dictionary<string, object>>) return ((List<Dictionary<string, object>>)deger).Select(x => Yansit(x, secim)).ToList();
            var d = (Dictionary<string, object>)deger;
            // A selected field that the result lacks comes back as null instead of the validation
            // error GraphQL gives for an unknown field.
            return secim.ToDictionary(k => k.Key, k => Yansit(d.ContainsKey(k.Key) ? d[k.Key] : null, (Dictionary<string, object>)k.Value));
        }

        Dictionary<string, object> Gql(string sorgu)
        {
            var a = new Ayristirici(sorgu);
            // Only mutation operations are accepted. A query operation, including the shorthand
            // form with no keyword, is refused, whereas a GraphQL server also answers queries.
            if (a.Ad() != "mutation") throw new Exception("Yalnız mutation desteklenir.");
            if (!a.Bak('{')) a.Ad();
            a.Bekle('{');
            var sonuc = new Dictionary<string, object>();
            while (!a.Bak('}'))
            {
                string takma = a.Ad(), alan = takma;
                if (a.Bak(':')) { a.Bekle(':'); alan = a.Ad(); }
                var arg = new Dictionary<string, object>();
                if (a.Bak('(')) { a.Bekle('('); while (!a.Bak(')')) { string k = a.Ad(); a.Bekle(':'); arg[k] = a.Deger(); } a.Bekle(')'); }
                var secim = a.Bak('{') ? a.Secim() : null;
                sonuc[takma] = Yansit(Calistir(alan, arg), secim);
            }
            return sonuc;
        }

        static string S(Dictionary<string, object> a, string k) { return a.ContainsKey(k) && a[k] != null ? Convert.ToString(a[k], Inv) : ""; }
        static double N(Dictionary<string, object> a, string k) { return a.ContainsKey(k) && a[k] != null ? Convert.ToDouble(a[k], Inv) : 0; }
        static IEnumerable<Dictionary<string, object>> L(Dictionary<string, object> a, string k) { return a.ContainsKey(k) && a[k] is List<object> ? ((List<object>)a[k]).Cast<Dictionary<string, object>>() : new Dictionary<string, object>[0]; }

        long IdBul(string tablo, string ad, string hata)
        {
            var v = Db.Tek("SELECT Id FROM " + tablo + " WHERE Name = @p0", ad);
            if (v == null) throw new Exception(hata + ": " + ad);
            return Convert.ToInt64(v);
        }

        Terminal Term(Dictionary<string, object> a)
        {
            Terminal t;
            if (!_terminaller.TryGetValue(S(a, "terminalId"), out t)) throw new Exception("Terminal not found");
            return t;
        }

        Bilet Acik(Dictionary<string, object> a) { var t = Term(a); if (t.Bilet == null) throw new Exception("Ticket is not open"); return t.Bilet; }

        object Calistir(string alan, Dictionary<string, object> a)
        {
            switch (alan)
            {
                case "registerTerminal":
                    IdBul("Users", S(a, "user"), "User not found"); IdBul("TicketTypes", S(a, "ticketType"), "Ticket type not found");
                    IdBul("Departments", S(a, "department"), "Department not found"); IdBul("Terminals", S(a, "terminal"), "Terminal not found");
                    string tid = Guid.NewGuid().ToString("N");
                    _terminaller[tid] = new Terminal { Kullanici = S(a, "user"), Tip = S(a, "ticketType"), Departman = S(a, "department"), Ad = S(a, "terminal") };
                    return tid;
                case "unregisterTerminal": return _terminaller.Remove(S(a, "terminalId"));
                case "createTerminalTicket":
                    if (Db.Tek("SELECT 1 FROM WorkPeriods WHERE EndDate = StartDate") == null) throw new Exception("Work period is not open");
                    Term(a).Bilet = new Bilet { Durum = { new[] { "Status", "Unpaid", "" } } };
                    return O("id", 0);
                case "loadTerminalTicket":
                    {
                        long id = (long)N(a, "ticketId");
                        var r = Db.Sorgu("SELECT Note, TicketTags, TicketStates, TotalAmount - RemainingAmount FROM Tickets WHERE Id = @p0", id);
                        if (r.Count == 0) throw new Exception("Ticket not found");
                        Term(a).Bilet = new Bilet { Id = id, Not = Convert.ToString(r[0][0]), Etiket = Liste(Convert.ToString(r[0][1])), Durum = Liste(Convert.ToString(r[0][2])), Odenen = Convert.ToDouble(r[0][3]) };
                        return O("id", id);
                    }
                case "addEntity":
                    {
                        var e = (Dictionary<string, object>)a["entity"];
                        long tip = IdBul("EntityTypes", S(e, "entityType"), "Entity type not found");
                        if (Db.Tek("SELECT 1 FROM Entities WHERE Name = @p0 AND EntityTypeId = @p1", S(e, "name"), tip) != null) throw new Exception("Entity already exists");
                        string veri = "[" + string.Join(",", L(e, "customData").Select(x => "{\"Name\":" + Js(S(x, "name")) + ",\"Value\":" + Js(S(x, "value")) + "}")) + "]";
                        Db.Sorgu("INSERT INTO Entities (Name, EntityTypeId, CustomData) VALUES (@p0, @p1, @p2)", S(e, "name"), tip, veri);
                        return O("id", Db.Tek("SELECT last_insert_rowid()"));
                    }
                case "changeEntityOfTerminalTicket":
                    {
                        var b = Acik(a); long tip = IdBul("EntityTypes", S(a, "type"), "Entity type not found");
                        b.Varlik.RemoveAll(x => (long)x[0] == tip); b.Varlik.Add(new object[] { tip, S(a, "name") });
                        return O("id", b.Id);
                    }
                case "addOrderToTerminalTicket":
                    {
                        var b = Acik(a);
                        var u = Db.Sorgu("SELECT Name FROM MenuItems WHERE Id = @p0", (long)N(a, "productId"));
                        if (u.Count == 0) throw new Exception("Product not found");
                        string por = S(a, "portion");
                        if (por.Length == 0) por = Convert.ToString(Db.Tek("SELECT Name FROM MenuItemPortions WHERE MenuItemId = @p0 ORDER BY Id", (long)N(a, "productId")) ?? "Normal");
                        b.Satirlar.Add(new Satir { Uid = Guid.NewGuid().ToString("N").Substring(0, 12), UrunId = (long)N(a, "productId"), Ad = Convert.ToString(u[0][0]), Porsiyon = por,
                            Adet = a.ContainsKey("quantity") ? N(a, "quantity") : 1, Fiyat = N(a, "price") });
                        return O("id", b.Id, "orders", b.Satirlar.Select(x => O("uid", x.Uid, "name", x.Ad)).ToList());
                    }
                case "updateOrderOfTerminalTicket":
                    {
                        var b = Acik(a); var s = b.Satirlar.FirstOrDefault(x => x.Uid == S(a, "orderUid"));
                        if (s == null) throw new Exception("Order not found");
                        if (a.ContainsKey("name")) s.Ad = S(a, "name");
                        foreach (var t in L(a, "orderTags")) { IdBul("OrderTagGroups", S(t, "tagName"), "Order tag group not found"); s.Etiket.Add(new[] { S(t, "tagName"), S(t, "tag") }); }
                        return O("id", b.Id);
                    }
                case "addCalculationToTerminalTicket":
                    {
                        var b = Acik(a); var r = Db.Sorgu("SELECT Name, DecreaseAmount FROM CalculationTypes WHERE Name = @p0", S(a, "calculationName"));
                        if (r.Count == 0) throw new Exception("Calculation type not found: " + S(a, "calculationName"));
                        b.Hesap.Add(new object[] { S(a, "calculationName"), Convert.ToInt64(r[0][1]) == 1 ? -N(a, "amount") : N(a, "amount") });
                        return O("id", b.Id);
                    }
                case "updateTerminalTicket":
                    {
                        var b = Acik(a);
                        if (a.ContainsKey("note")) b.Not = S(a, "note");
                        foreach (var t in L(a, "tags")) { b.Etiket.RemoveAll(x => x[0] == S(t, "tagName")); b.Etiket.Add(new[] { S(t, "tagName"), S(t, "tag") }); }
                        foreach (var t in L(a, "states")) { b.Durum.RemoveAll(x => x[0] == S(t, "stateName")); b.Durum.Add(new[] { S(t, "stateName"), S(t, "state"), "" }); }
                        return O("id", b.Id);
                    }
                case "payTerminalTicket":
                    {
                        var b = Acik(a); IdBul("PaymentTypes", S(a, "paymentTypeName"), "Payment type not found");
                        b.OdemeTuru = S(a, "paymentTypeName");
                        return O("id", b.Id);
                    }
                case "closeTerminalTicket": Kaydet(Acik(a)); Term(a).Bilet = null; return null;
                case "addProduct":
                    {
                        Db.Sorgu("INSERT INTO MenuItems (Name, GroupCode) VALUES (@p0, @p1)", S(a, "name"), S(a, "groupCode"));
                        long id = Convert.ToInt64(Db.Tek("SELECT last_insert_rowid()"));
                        foreach (var p in L(a, "portions"))
                        {
                            Db.Sorgu("INSERT INTO MenuItemPortions (Name, MenuItemId) VALUES (@p0, @p1)", S(p, "name"), id);
                            Db.Sorgu("INSERT INTO MenuItemPrices (MenuItemPortionId, PriceTag, Price) VALUES (last_insert_rowid(), '', @p0)", N(p, "price"));
                        }
                        return O("id", id);
                    }
                case "executePrintJob":
                    {
                        IdBul("PrintJobs", S(a, "name"), "Print job not found");
                        long id = (long)N(a, "ticketId");
                        var r = Db.Sorgu("SELECT TicketNumber, TotalAmount FROM Tickets WHERE Id = @p0", id);
                        if (r.Count == 0) throw new Exception("Ticket not found");
                        var y = O("is", S(a, "name"), "ticketId", id, "ticketNumber", r[0][0], "tutar", r[0][1], "kopya", N(a, "copies"),
                            "satirlar", Db.Sorgu("SELECT Quantity, MenuItemName, Price FROM Orders WHERE TicketId = @p0", id).Select(x => x[0] + " x " + x[1] + " " + x[2]).ToList());
                        Yazdirilanlar.Add(y);
                        Console.WriteLine("[yazdırma] " + S(a, "name") + " #" + r[0][0] + " " + r[0][1]);
                        return O("name", S(a, "name"));
                    }
                case "postResetProductCacheMessage":
                // Both cache-reset mutations only answer id 1 and reset nothing.
                case "postResetCacheMessage": return O("id", 1);
                default: throw new Exception("Unknown mutation: " + alan);
            }
        }

        void Kaydet(Bilet b)
        {
            if (b.Id == 0)
            {
                long no = Convert.ToInt64(Db.Tek("SELECT COALESCE(MAX(CAST(TicketNumber AS INTEGER)), 0) + 1 FROM Tickets"));
                Db.Sorgu("INSERT INTO Tickets (TicketNumber, Date, TotalAmount, RemainingAmount, IsClosed) VALUES (@p0, @p1, 0, 0, 0)", no.ToString(Inv), Simdi());
                b.Id = Convert.ToInt64(Db.Tek("SELECT last_insert_rowid()"));
                foreach (var s in b.Satirlar)
                    Db.Sorgu("INSERT INTO Orders (TicketId, MenuItemId, MenuItemName, PortionName, Quantity, Price, CalculatePrice, DecreaseInventory, OrderTags, OrderStates) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,1,1,@p6,@p7)",
                        b.Id, s.UrunId, s.Ad, s.Porsiyon, s.Adet, s.Fiyat, Etiketler(s.Etiket), "[{\"SN\":\"Status\",\"S\":\"Submitted\"}]");
                foreach (var v in b.Varlik) Db.Sorgu("INSERT INTO TicketEntities (Ticket_Id, EntityTypeId, EntityName) VALUES (@p0, @p1, @p2)", b.Id, v[0], v[1]);
            }
            foreach (var h in b.Hesap) Db.Sorgu("INSERT INTO Calculations (TicketId, Name, Amount, CalculationAmount) VALUES (@p0, @p1, @p2, @p2)", b.Id, h[0], h[1]);
            double toplam = Convert.ToDouble(Db.Tek("SELECT COALESCE(SUM(Quantity * Price), 0) FROM Orders WHERE TicketId = @p0 AND CalculatePrice = 1", b.Id))
                          + Convert.ToDouble(Db.Tek("SELECT COALESCE(SUM(Amount), 0) FROM Calculations WHERE TicketId = @p0", b.Id));
            if (b.OdemeTuru != null)
            {
                Db.Sorgu("INSERT INTO Payments (TicketId, Name, Amount, Date) VALUES (@p0, @p1, @p2, @p3)", b.Id, b.OdemeTuru, Math.Round(toplam - b.Odenen, 2), Simdi());
                b.Odenen = toplam;
                b.Durum.RemoveAll(x => x[0] == "Status"); b.Durum.Add(new[] { "Status", "Paid", "" });
            }
            double kalan = Math.Round(toplam - b.Odenen, 2);
            Db.Sorgu("UPDATE Tickets SET TotalAmount = @p0, RemainingAmount = @p1, IsClosed = @p2, Note = @p3, TicketTags = @p4, TicketStates = @p5 WHERE Id = @p6",
                Math.Round(toplam, 2), kalan, b.OdemeTuru != null && kalan <= 0 ? 1 : 0, b.Not, Etiketler(b.Etiket), Durumlar(b.Durum), b.Id);
        }

        public static void Main(string[] args)
        {
            int sql = 14330, mesaj = 9000; string db = "samba.db", ayar = null;
            foreach (var x in args)
            {
                if (x.StartsWith("-sqlport:")) sql = int.Parse(x.Substring(9));
                if (x.StartsWith("-mesajport:")) mesaj = int.Parse(x.Substring(11));
                if (x.StartsWith("-db:")) db = x.Substring(4);
                if (x.StartsWith("-ayar:")) ayar = x.Substring(6);
            }
            var k = new KasaSunucu(db, sql, mesaj);
            k.Start();
            if (ayar != null) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ayar))); File.WriteAllText(ayar, Ayarlar(sql, mesaj)); }
            Console.WriteLine("SambaPOS stand-in: SQL Server 127.0.0.1," + sql + " (" + Kullanici + " / " + Sifre + ", " + VeritabaniAdi + "), Messaging Server http://127.0.0.1:" + mesaj + ", database " + Path.GetFullPath(db));
            Thread.Sleep(-1);
        }
    }
}
