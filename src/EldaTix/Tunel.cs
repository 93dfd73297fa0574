using System;
using System.Collections.Generic;
using System.Text;
using Alfa;

namespace EldaTix
{
    /// <summary>Bulut tünelinden gelen panel isteği ({method, path, body}) yerel panelin kendisiyle yanıtlanır:
    /// {ok, status, tur, body} (JSON yanıt nesne olarak) ya da {.., veri} (öbür içerik base64).</summary>
    public static class Tunel
    {
        public static Dictionary<string, object> Isle(Dictionary<string, object> istek)
        {
            var b = J.Get(istek, "body");
            byte[] govde = b == null ? null : Encoding.UTF8.GetBytes(b as string ?? J.Str(b));
            var q = new Req(J.S(istek, "method").Length > 0 ? J.S(istek, "method") : "GET", J.S(istek, "path"), govde);
            var s = new Res();
            Panel.Isle(q, s);
            var y = J.Obj("ok", s.Status >= 200 && s.Status < 300, "status", s.Status, "tur", s.ContentType);
            if (s.ContentType.StartsWith("application/json")) y["body"] = J.Parse(Encoding.UTF8.GetString(s.Body));
            else y["veri"] = Convert.ToBase64String(s.Body);
            return y;
        }
    }
}
