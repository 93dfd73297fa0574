// STAND-IN (part of stubs/SambaPOS): a SQL Server that speaks TDS 7.4 on 127.0.0.1, enough for
// System.Data.SqlClient: pre-login (no encryption), login (user/password checked, database named),
// SQL batches and RPC sp_executesql with parameters; answers result sets, row counts and errors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SambaPOS
{
    public class TdsSunucu
    {
        readonly TcpListener _l;
        readonly Veritabani _db;
        readonly string _kullanici, _sifre;
        public int Port { get { return ((IPEndPoint)_l.LocalEndpoint).Port; } }

        public TdsSunucu(int port, Veritabani db, string kullanici, string sifre)
        {
            _l = new TcpListener(IPAddress.Loopback, port); _db = db; _kullanici = kullanici; _sifre = sifre;
        }

        public void Start()
        {
            _l.Start();
            new Thread(() => { while (true) { TcpClient c; try { c = _l.AcceptTcpClient(); } catch { return; } new Thread(() => Oturum(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        public void Stop() { _l.Stop(); }

        // ------------------------------------------------------------------ paketler
        static byte[] Oku(Stream s, int n)
        {
            var b = new byte[n];
            for (int o = 0; o < n;) { int r = s.Read(b, o, n - o); if (r <= 0) throw new EndOfStreamException(); o += r; }
            return b;
        }

        /// <summary>Bir TDS iletisi (EOM'a kadar paketler birleştirilir): tür ve gövde.</summary>
        static Tuple<byte, byte[]> Al(Stream s)
        {
            var m = new MemoryStream(); byte tur;
            while (true)
            {
                var h = Oku(s, 8); tur = h[0];
                int uz = (h[2] << 8) | h[3];
                var g = Oku(s, uz - 8); m.Write(g, 0, g.Length);
                if ((h[1] & 1) != 0) return Tuple.Create(tur, m.ToArray());
            }
        }

        static void Gonder(Stream s, byte tur, byte[] veri)
        {
            const int Boy = 4096 - 8;
            byte no = 1;
            for (int o = 0; o < veri.Length || o == 0; o += Boy)
            {
                int n = Math.Min(Boy, veri.Length - o); bool son = o + Boy >= veri.Length;
                var p = new byte[n + 8];
                p[0] = tur; p[1] = (byte)(son ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = no++;
                Array.Copy(veri, o, p, 8, n);
                s.Write(p, 0, p.Length);
                if (son) break;
            }
            s.Flush();
        }

        // ------------------------------------------------------------------ yanıt yazıcı
        class Yazici
        {
            public readonly MemoryStream M = new MemoryStream();
            public void B(int b) { M.WriteByte((byte)b); }
            public void U16(int v) { B(v); B(v >> 8); }
            public void U32(long v) { for (int i = 0; i < 4; i++) B((int)(v >> (8 * i))); }
            public void U64(long v) { for (int i = 0; i < 8; i++) B((int)(v >> (8 * i))); }
            public void Ham(byte[] b) { M.Write(b, 0, b.Length); }
            public void BVar(string s) { s = s ?? ""; B(s.Length); Ham(Encoding.Unicode.GetBytes(s)); }
            public void UsVar(string s) { s = s ?? ""; U16(s.Length); Ham(Encoding.Unicode.GetBytes(s)); }
            public void Done(int tur, int durum, long sayi, int komut = 0xC1) { B(tur); U16(durum); U16(komut); U64(sayi); }

            public void EnvChange(int tip, string yeni, string eski)
            {
                var y = new Yazici(); y.B(tip); y.BVar(yeni); y.BVar(eski);
                B(0xE3); U16((int)y.M.Length); Ham(y.M.ToArray());
            }

            public void Hata(int no, string metin, int sinif)
            {
                var y = new Yazici(); y.U32(no); y.B(1); y.B(sinif); y.UsVar(metin); y.BVar("SAMBAPOS"); y.BVar(""); y.U32(1);
                B(0xAA); U16((int)y.M.Length); Ham(y.M.ToArray());
            }

            static readonly byte[] Harman = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

            /// <summary>Sütun türü değerlere göre: hepsi tamsayı → bigint, sayı → float, öbürü nvarchar(max).</summary>
            public void Kume(Sonuc s)
            {
                int n = s.Sutunlar.Length;
                var tip = new char[n];
                for (int i = 0; i < n; i++)
                {
                    var v = s.Satirlar.Select(r => r[i]).Where(x => x != null && !(x is DBNull)).ToList();
                    // Types come from the values, not from a schema: a column that is empty or all
                    // NULL is sent as nvarchar(max), and byte arrays are read as UTF-8 text
                    // instead of binary.
                    tip[i] = v.Count > 0 && v.All(x => x is long || x is int) ? 'i' : v.Count > 0 && v.All(x => x is long || x is int || x is double) ? 'f' : 's';
                }
                B(0x81); U16(n);
                for (int i = 0; i < n; i++)
                {
                    U32(0); U16(0x0001);
                    if (tip[i] == 'i') { B(0x26); B(8); }
                    else if (tip[i] == 'f') { B(0x6D); B(8); }
                    else { B(0xE7); U16(0xFFFF); Ham(Harman); }
                    BVar(s.Sutunlar[i]);
                }
                foreach (var r in s.Satirlar)
                {
                    B(0xD1);
                    for (int i = 0; i < n; i++)
                    {
                        object v = r[i];
                        bool bos = v == null || v is DBNull;
                        if (tip[i] == 'i') { if (bos) B(0); else { B(8); U64(Convert.ToInt64(v)); } }
                        else if (tip[i] == 'f') { if (bos) B(0); else { B(8); Ham(BitConverter.GetBytes(Convert.ToDouble(v))); } }
                        else if (bos) U64(-1);
                        else
                        {
                            var b = Encoding.Unicode.GetBytes(v is byte[] ? Encoding.UTF8.GetString((byte[])v) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                            U64(b.Length); if (b.Length > 0) { U32(b.Length); Ham(b); } U32(0);
                        }
                    }
                }
            }
        }

        // ------------------------------------------------------------------ oturum
        void Oturum(TcpClient c)
        {
            using (c)
            using (var s = c.GetStream())
            {
                try
                {
                    var ilk = Al(s);
                    if (ilk.Item1 != 0x12) return;
                    // PRELOGIN yanıtı: VERSION, ENCRYPTION = NOT_SUP, INSTOPT, THREADID, MARS
                    var p = new Yazici();
                    int[][] sec = { new[] { 0, 6 }, new[] { 1, 1 }, new[] { 2, 1 }, new[] { 3, 4 }, new[] { 4, 1 } };
                    int ofs = sec.Length * 5 + 1;
                    foreach (var x in sec) { p.B(x[0]); p.B(ofs >> 8); p.B(ofs); p.B(0); p.B(x[1]); ofs += x[1]; }
                    p.B(0xFF);
                    // The ENCRYPTION option is answered as not supported, so the session never
                    // switches to TLS, whereas SQL Server can negotiate encryption at this step.
                    p.Ham(new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }); p.B(2); p.B(0); p.U32(0); p.B(0);
                    Gonder(s, 4, p.M.ToArray());

                    var login = Al(s);
                    if (login.Item1 != 0x10) return;
                    string hata = Giris(login.Item2);
                    var y = new Yazici();
                    if (hata != null) { y.Hata(18456, hata, 14); y.Done(0xFD, 0x02, 0); Gonder(s, 4, y.M.ToArray()); return; }
                    // The database change always names this database, even when the login asked
                    // for master, while SQL Server would open the database that was requested.
                    y.EnvChange(1, _db.Ad, "master");
                    var hr = new Yazici(); hr.B(7); hr.B(5); hr.Ham(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); hr.B(0);
                    y.B(0xE3); y.U16((int)hr.M.Length); y.Ham(hr.M.ToArray());
                    // The packet size is reported as 4096 whatever size the login asked for, where
                    // SQL Server takes the client's requested size.
                    y.EnvChange(4, "4096", "4096");
                    var la = new Yazici(); la.B(1); la.Ham(new byte[] { 0x74, 0, 0, 4 }); la.BVar("Microsoft SQL Server"); la.Ham(new byte[] { 15, 0, 0x07, 0xD0 });
                    y.B(0xAD); y.U16((int)la.M.Length); y.Ham(la.M.ToArray());
                    y.Done(0xFD, 0, 0);
                    Gonder(s, 4, y.M.ToArray());

                    while (true)
                    {
                        var m = Al(s);
                        if (m.Item1 == 0x06) { var a = new Yazici(); a.Done(0xFD, 0x20, 0); Gonder(s, 4, a.M.ToArray()); continue; }
                        Gonder(s, 4, Isle(m.Item1, m.Item2));
                    }
                }
                catch (EndOfStreamException) { }
                catch (IOException) { }
                catch (Exception e) { Console.WriteLine("[tds] " + e); }
            }
        }

        /// <summary>LOGIN7: kullanıcı, şifre ve veritabanı denetlenir; hata metni ya da null.</summary>
        string Giris(byte[] b)
        {
            Func<int, string> alan = i =>
            {
                int o = BitConverter.ToUInt16(b, 36 + i * 4), n = BitConverter.ToUInt16(b, 38 + i * 4);
                return Encoding.Unicode.GetString(b, o, n * 2);
            };
            string kul = alan(1);
            int po = BitConverter.ToUInt16(b, 44), pn = BitConverter.ToUInt16(b, 46);
            var sb = new byte[pn * 2];
            for (int i = 0; i < sb.Length; i++) { int x = b[po + i] ^ 0xA5; sb[i] = (byte)(((x & 0x0F) << 4) | (x >> 4)); }
            string sifre = Encoding.Unicode.GetString(sb), vt = alan(8);
            // Only the one user and password given to the constructor are accepted, with none of
            // the server logins or per-database rights that SQL Server keeps.
            if (kul != _kullanici || sifre != _sifre) return "Login failed for user '" + kul + "'.";
            if (vt.Length > 0 && !vt.Equals(_db.Ad, StringComparison.OrdinalIgnoreCase) && !vt.Equals("master", StringComparison.OrdinalIgnoreCase))
                return "Cannot open database \"" + vt + "\" requested by the login. The login failed.";
            return null;
        }

        static int Basliklar(byte[] b) { return b.Length >= 4 ? (int)BitConverter.ToUInt32(b, 0) : 0; }

        byte[] Isle(byte tur, byte[] b)
        {
            var y = new Yazici();
            try
            {
                if (tur == 0x01)
                {
                    string sql = Encoding.Unicode.GetString(b, Basliklar(b), b.Length - Basliklar(b));
                    Yaz(y, _db.TSql(sql, null), false);
                    y.Done(0xFD, 0, 0);
                }
                else if (tur == 0x03)
                {
                    int i = Basliklar(b);
                    int ad = BitConverter.ToUInt16(b, i); i += 2;
                    // Only sp_executesql is run, named or by its procedure id; any other stored
                    // procedure fails here, unlike SQL Server.
                    if (ad == 0xFFFF) { int id = BitConverter.ToUInt16(b, i); i += 2; if (id != 10) throw new Exception("Yalnız sp_executesql desteklenir."); }
                    else { string adi = Encoding.Unicode.GetString(b, i, ad * 2); i += ad * 2; if (!adi.EndsWith("sp_executesql")) throw new Exception("Yalnız sp_executesql desteklenir."); }
                    i += 2;
                    var prm = new List<KeyValuePair<string, object>>();
                    while (i < b.Length) prm.Add(Parametre(b, ref i));
                    string sql = (string)prm[0].Value;
                    // The declaration string in the second parameter is skipped and never checked
                    // against the values, and no output parameter values are sent back, as they
                    // would be from SQL Server.
                    var d = prm.Skip(2).ToDictionary(x => x.Key, x => x.Value);
                    Yaz(y, _db.TSql(sql, d), true);
                    y.B(0x79); y.U32(0);
                    y.Done(0xFE, 0, 0);
                }
                else throw new Exception("Desteklenmeyen TDS iletisi: " + tur);
            }
            catch (Exception e)
            {
                Console.WriteLine("[sql] " + e.Message.Replace("\n", " ") + " :: " + Encoding.Unicode.GetString(b, 0, b.Length - b.Length % 2).Replace("\0", ""));
                y = new Yazici();
                // Every failure comes back as error 50000, class 16, carrying the exception text,
                // rather than the specific error numbers that SQL Server raises.
                y.Hata(50000, e.Message, 16);
                y.Done(tur == 0x03 ? 0xFE : 0xFD, 0x02, 0);
            }
            return y.M.ToArray();
        }

        static void Yaz(Yazici y, List<Sonuc> l, bool yordam)
        {
            int done = yordam ? 0xFF : 0xFD;
            foreach (var s in l)
            {
                if (s.Sutunlar != null) { y.Kume(s); y.Done(done, 0x11, s.Satirlar.Count); }
                else if (s.Etkilenen >= 0) y.Done(done, 0x11, s.Etkilenen, 0xC5);
            }
        }

        /// <summary>RPC parametresi: ad, durum, TYPE_INFO ve değer.</summary>
        static KeyValuePair<string, object> Parametre(byte[] b, ref int i)
        {
            int n = b[i++]; string ad = Encoding.Unicode.GetString(b, i, n * 2); i += n * 2;
            i++;                                    // durum bayrakları
            int tip = b[i++];
            object v;
            switch (tip)
            {
                case 0x26: case 0x6D: case 0x68:      // INTN, FLTN, BITN
                    {
                        i++; int uz = b[i++];
                        v = uz == 0 ? null : tip == 0x6D ? (uz == 8 ? BitConverter.ToDouble(b, i) : (double)BitConverter.ToSingle(b, i))
                            : tip == 0x68 ? (object)(long)b[i] : uz == 1 ? b[i] : uz == 2 ? BitConverter.ToInt16(b, i) : uz == 4 ? BitConverter.ToInt32(b, i) : (object)BitConverter.ToInt64(b, i);
                        i += uz; break;
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:   // NVARCHAR, NCHAR, VARCHAR, CHAR
                    {
                        int enCok = BitConverter.ToUInt16(b, i); i += 2 + 5;
                        var enc = tip == 0xE7 || tip == 0xEF ? Encoding.Unicode : Encoding.UTF8;
                        if (enCok != 0xFFFF)
                        {
                            int uz = BitConverter.ToUInt16(b, i); i += 2;
                            v = uz == 0xFFFF ? null : enc.GetString(b, i, uz); if (uz != 0xFFFF) i += uz;
                        }
                        else
                        {
                            long top = BitConverter.ToInt64(b, i); i += 8;
                            if (top == -1) { v = null; break; }
                            var m = new MemoryStream();
                            while (true) { int p = BitConverter.ToInt32(b, i); i += 4; if (p == 0) break; m.Write(b, i, p); i += p; }
                            v = enc.GetString(m.ToArray());
                        }
                        break;
                    }
                default: throw new Exception("Desteklenmeyen parametre türü: 0x" + tip.ToString("X2"));
            }
            return new KeyValuePair<string, object>(ad, v);
        }
    }
}
