// STAND-IN: the vendor's cloud (pos-bulut), which cannot be had here. It is also the licence server, so it
// ALWAYS refuses: /client-ws answers HTTP 403 with "lisans" in its reply, /api/agent/... answer
// {"ok":false,"error":...}. It serves the update channel from a folder: {kanal}/surum.json offers the version
// in the folder's surum.txt and lists its files, {kanal}/dosya/{ad} hands a file over.
// Run: mono stubs/Bulut/bin/Debug/net48/Bulut.exe -port:7490 -klasor:DIR
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Bulut
{
    public class BulutSunucu
    {
        readonly HttpListener _l = new HttpListener();
        readonly string _klasor;
        public const string LisansHata = "Lisans aktif değil: bu anahtar için geçerli lisans yok.";

        public BulutSunucu(int port, string klasor)
        {
            _klasor = Path.GetFullPath(klasor);
            _l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _l.Start();
            new Thread(() => { while (_l.IsListening) { try { var c = _l.GetContext(); ThreadPool.QueueUserWorkItem(_ => Isle(c)); } catch { return; } } }) { IsBackground = true }.Start();
        }

        public void Stop() { try { _l.Stop(); } catch { } }

        static void Yaz(HttpListenerContext c, int kod, string tur, byte[] b)
        {
            c.Response.StatusCode = kod; c.Response.ContentType = tur; c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
        }

        static string Js(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        void Isle(HttpListenerContext c)
        {
            try
            {
                string yol = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + c.Request.HttpMethod + " " + yol);
                if (yol.EndsWith("/client-ws"))
                { Yaz(c, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("lisans: " + LisansHata)); return; }
                if (yol.Contains("/api/agent/"))
                { Yaz(c, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":" + Js(LisansHata) + "}")); return; }
                var p = yol.Trim('/').Split(new[] { '/' }, 3);
                if (p.Length == 2 && p[1] == "surum.json")
                {
                    string surum = File.Exists(Path.Combine(_klasor, "surum.txt")) ? File.ReadAllText(Path.Combine(_klasor, "surum.txt")).Trim() : "";
                    var dosyalar = Directory.Exists(_klasor) ? Directory.GetFiles(_klasor, "*", SearchOption.AllDirectories)
                        .Select(f => f.Substring(_klasor.Length + 1).Replace('\\', '/')).Where(f => f != "surum.txt").OrderBy(f => f) : Enumerable.Empty<string>();
                    Yaz(c, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"surum\":" + Js(surum) + ",\"dosyalar\":[" + string.Join(",", dosyalar.Select(Js)) + "]}"));
                    return;
                }
                if (p.Length == 3 && p[1] == "dosya")
                {
                    string f = Path.GetFullPath(Path.Combine(_klasor, p[2]));
                    if (f.StartsWith(_klasor + Path.DirectorySeparatorChar) && File.Exists(f)) { Yaz(c, 200, "application/octet-stream", File.ReadAllBytes(f)); return; }
                }
                Yaz(c, 404, "application/json", Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"bulunamadı\"}"));
            }
            catch (Exception e) { try { Yaz(c, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch { } }
        }

        public static void Main(string[] args)
        {
            int port = 7490; string klasor = "guncelleme";
            foreach (var a in args)
            {
                if (a.StartsWith("-port:")) port = int.Parse(a.Substring(6));
                if (a.StartsWith("-klasor:")) klasor = a.Substring(8);
            }
            Directory.CreateDirectory(klasor);
            new BulutSunucu(port, klasor).Start();
            Console.WriteLine("Bulut stand-in: http://127.0.0.1:" + port + "  update folder: " + Path.GetFullPath(klasor));
            Thread.Sleep(-1);
        }
    }
}
