/*
 * Shared helpers for the tests. Hazirla gives each test a new temporary data folder and points
 * App.Veri, the log folder, config.json, PROGRAMDATA and the database state at it. Ozel and
 * Uyandir reach Online's private static fields by reflection. Bekle polls Online.Liste while
 * waking its loop, and BosPort finds a free loopback port. Parallel test runs are disabled because
 * these helpers change process-wide statics and environment variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Alfa;
using EldaTix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MimeroPOS.Client.Tests
{
    /// <summary>Her test kendi veri klasörüyle başlar (App.Veri, config.json, günlük).</summary>
    static class Ortam
    {
        public static string Hazirla()
        {
            // Format "N" gives a 32-character GUID without dashes, so each call gets its own
            // folder.
            string d = Path.Combine(Path.GetTempPath(), "mimero-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            App.Veri = d;
            Log.Init(Path.Combine(d, "logs"));
            Cfg.PathFile = Path.Combine(d, "config.json");
            Files.Write(Cfg.PathFile, "{}");
            // Lookups of POS settings under PROGRAMDATA land in d/pd, where tests write their own
            // settings files.
            Environment.SetEnvironmentVariable("PROGRAMDATA", Path.Combine(d, "pd"));
            Db.Reset();
            return d;
        }

        /// <summary>Online'ın iç alanı (veri önbelleği, kilit, uyandırma sinyali).</summary>
        public static object Ozel(string ad) { return typeof(Online).GetField(ad, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        /// <summary>
        /// Tests pass null to clear a cached value in Online.
        /// </summary>
        public static void Ozel(string ad, object v) { typeof(Online).GetField(ad, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v); }
        /// <summary>
        /// Sets the AutoResetEvent, which releases one wait of Online's loop so its next cycle
        /// starts at once.
        /// </summary>
        public static void Uyandir() { ((AutoResetEvent)Ozel("_uyan")).Set(); }

        /// <summary>Döngü uyandırılarak sipariş koşula gelene dek beklenir (en çok 30 sn).</summary>
        public static Dictionary<string, object> Bekle(string anahtar, Func<Dictionary<string, object>, bool> kosul)
        {
            Dictionary<string, object> s = null;
            // Up to 150 rounds of 200 ms, about 30 s. On timeout the last state seen (or null)
            // goes into the exception message.
            for (int i = 0; i < 150; i++)
            {
                Uyandir();
                s = Online.Liste().Select(J.D).FirstOrDefault(x => J.S(x, "anahtar") == anahtar);
                if (s != null && kosul(s)) return s;
                Thread.Sleep(200);
            }
            throw new Exception(anahtar + " beklenen duruma gelmedi: " + J.Str(s));
        }

        public static int BosPort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Port 0 lets the OS choose a free port; the listener is stopped at once and only the
            // number is returned.
            l.Start(); int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return p;
        }
    }
}
