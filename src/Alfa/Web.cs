/*
 * Wraps HttpWebRequest in a client that returns failures instead of throwing. Each call returns an
 * HttpResult whose Status is the HTTP code, or 0 when no response arrived, with the body or error
 * message in Text. Init sets process-wide ServicePointManager options and is meant to run before
 * the first request; Get and PostJson are shorthands over Request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Alfa
{
    public class HttpResult
    {
        /// <summary>0: sunucuya ulaşılamadı</summary>
        public int Status;
        public string Text = "";
        /// <summary>
        /// True for any 2xx status; Status 0 is never Ok.
        /// </summary>
        public bool Ok { get { return Status >= 200 && Status < 300; } }
    }

    /// <summary>HTTP istemcisi; hata kodunda da yanıt döner, ulaşılamazsa Status 0.</summary>
    public static class Web
    {
        public static void Init()
        {
            // Adds TLS 1.2 to the enabled protocols rather than replacing them, turns off the
            // Expect: 100-continue round trip, and allows up to 20 connections per host.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 20;
        }

        public static HttpResult Get(string url, int timeoutMs) { return Request("GET", url, null, null, timeoutMs); }

        public static HttpResult PostJson(string url, object body, int timeoutMs, Dictionary<string, string> headers)
        {
            // The caller's header dictionary is copied so forcing Content-Type does not change it.
            var h = headers != null ? new Dictionary<string, string>(headers) : new Dictionary<string, string>();
            h["Content-Type"] = "application/json; charset=utf-8";
            // A string body is sent verbatim as already-encoded JSON; any other object is
            // serialized with J.Str.
            return Request("POST", url, body as string ?? J.Str(body), h, timeoutMs);
        }

        public static HttpResult Request(string method, string url, string body, Dictionary<string, string> headers, int timeoutMs)
        {
            var sonuc = new HttpResult();
            try
            {
                var q = (HttpWebRequest)WebRequest.Create(url);
                // The same limit applies to obtaining the response and to each read or write on
                // the streams.
                q.Method = method; q.Timeout = timeoutMs; q.ReadWriteTimeout = timeoutMs;
                q.Accept = "application/json";
                q.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                if (headers != null)
                    foreach (var kv in headers)
                    {
                        // These headers are restricted on HttpWebRequest and must be set through
                        // its properties, because setting them through Headers throws.
                        if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) q.ContentType = kv.Value;
                        else if (kv.Key.Equals("Accept", StringComparison.OrdinalIgnoreCase)) q.Accept = kv.Value;
                        else if (kv.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase)) q.UserAgent = kv.Value;
                        else q.Headers[kv.Key] = kv.Value;
                    }
                if (body != null)
                {
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    q.ContentLength = b.Length;
                    using (var s = q.GetRequestStream()) s.Write(b, 0, b.Length);
                }
                using (var r = (HttpWebResponse)q.GetResponse()) Oku(r, sonuc);
            }
            catch (WebException e)
            {
                var r = e.Response as HttpWebResponse;
                // Non-2xx replies arrive as a WebException with a response, and reading it gives
                // the caller the real status and body. A failure while reading that response falls
                // back to Status 0.
                if (r != null) using (r) try { Oku(r, sonuc); } catch (Exception x) { sonuc.Status = 0; sonuc.Text = x.Message; }
                else { sonuc.Status = 0; sonuc.Text = e.Message; }
            }
            catch (Exception e) { sonuc.Status = 0; sonuc.Text = e.Message; }
            return sonuc;
        }

        static void Oku(HttpWebResponse r, HttpResult sonuc)
        {
            sonuc.Status = (int)r.StatusCode;
            // The body is decoded as UTF-8 whatever charset the response declares.
            using (var s = r.GetResponseStream())
            using (var sr = new StreamReader(s, Encoding.UTF8)) sonuc.Text = sr.ReadToEnd();
        }
    }
}
