/*
 * Runs a small HTTP server on HttpListener and adapts each request into Req and Res objects for
 * one handler delegate. Start launches a background thread that accepts contexts in a loop and
 * queues each one on the thread pool. There Cevapla reads the whole body, calls the handler and
 * copies the Res fields onto the real response, so Req and Res carry no listener types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Alfa
{
    /// <summary>Yerel HTTP sunucusu (HttpListener); her istek iş parçacığı havuzunda işleyiciye gider.</summary>
    public class LocalHost
    {
        readonly HttpListener _l = new HttpListener();
        readonly Action<Req, Res> _isle;

        public LocalHost(int port, Action<Req, Res> isle, string bindAddress)
        {
            _isle = isle;
            _l.Prefixes.Add("http://" + (bindAddress ?? "127.0.0.1") + ":" + port + "/");
        }

        public void Start()
        {
            _l.Start();
            // The listener is started before the loop thread, since the loop ends as soon as
            // IsListening is false.
            new Thread(Dongu) { IsBackground = true, Name = "localhost" }.Start();
        }

        public void Stop() { try { _l.Stop(); _l.Close(); } catch { } }

        void Dongu()
        {
            while (_l.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once Stop closes the listener, which ends the loop.
                try { c = _l.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Cevapla(c));
            }
        }

        void Cevapla(HttpListenerContext c)
        {
            try
            {
                byte[] govde;
                // The whole body is buffered in memory before the handler runs.
                using (var m = new MemoryStream()) { c.Request.InputStream.CopyTo(m); govde = m.ToArray(); }
                var q = new Req(c.Request.HttpMethod, c.Request.RawUrl, govde);
                var s = new Res();
                // A throwing handler becomes a 500 JSON reply carrying only the exception message.
                try { _isle(q, s); } catch (Exception e) { s.Json(500, J.Obj("hata", e.Message)); }
                c.Response.StatusCode = s.Status;
                c.Response.ContentType = s.ContentType;
                if (s.CacheControl != null) c.Response.Headers["Cache-Control"] = s.CacheControl;
                c.Response.ContentLength64 = s.Body.Length;
                // Failures while writing, e.g. from a client that has disconnected, are dropped,
                // and the finally still closes the response.
                c.Response.OutputStream.Write(s.Body, 0, s.Body.Length);
            }
            catch { }
            finally { try { c.Response.Close(); } catch { } }
        }
    }

    /// <summary>Gelen istek (yerel sunucu ya da tünelden).</summary>
    public class Req
    {
        public string Method, Path;
        public readonly Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body;

        public Req(string method, string url, byte[] body)
        {
            // Method is uppercased and defaults to GET; a null body becomes an empty array so
            // handlers can read Length directly.
            Method = (method ?? "GET").ToUpperInvariant(); Body = body ?? new byte[0];
            url = url ?? "/";
            int p = url.IndexOf('?');
            // The path is percent-decoded but '+' stays literal there; in the query '+' becomes a
            // space first.
            Path = Uri.UnescapeDataString(p >= 0 ? url.Substring(0, p) : url);
            if (p >= 0)
                foreach (string parca in url.Substring(p + 1).Split('&'))
                {
                    if (parca.Length == 0) continue;
                    int e = parca.IndexOf('=');
                    Func<string, string> coz = x => Uri.UnescapeDataString(x.Replace('+', ' '));
                    // A part without '=' maps to an empty value, and a repeated key keeps the last
                    // value regardless of case: "?x=1&y&X=2" gives x="2" and y="".
                    Query[coz(e >= 0 ? parca.Substring(0, e) : parca)] = e >= 0 ? coz(parca.Substring(e + 1)) : "";
                }
        }

        /// <summary>Sorgu değeri; yoksa null.</summary>
        public string Q(string ad) { string v; return Query.TryGetValue(ad, out v) ? v : null; }

        /// <summary>Gövde JSON nesnesi; boşsa boş nesne.</summary>
        public Dictionary<string, object> JsonBody(int maxBytes)
        {
            // The size is checked before decoding, so an oversized body is rejected without being
            // parsed.
            if (Body.Length > maxBytes) throw new Exception("İstek çok büyük.");
            string s = Encoding.UTF8.GetString(Body);
            // An empty body and a JSON array both give an empty object; malformed JSON throws
            // FormatException.
            return J.ParseObj(s) ?? new Dictionary<string, object>();
        }
    }

    /// <summary>Giden yanıt; gönderen (yerel sunucu ya da tünel) içeriği buradan okur.</summary>
    public class Res
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8", CacheControl;
        public byte[] Body = new byte[0];

        /// <summary>
        /// JSON replies are marked no-store so they are not cached.
        /// </summary>
        public void Json(int status, object o) { Send(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(J.Str(o)), "no-store"); }

        public void Send(int status, string contentType, byte[] bytes, string cacheControl)
        {
            Status = status; ContentType = contentType; Body = bytes ?? new byte[0]; CacheControl = cacheControl;
        }
    }
}
