using System;
using System.IO;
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
            string d = Path.Combine(Path.GetTempPath(), "mimero-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            App.Veri = d;
            Log.Init(Path.Combine(d, "logs"));
            Cfg.PathFile = Path.Combine(d, "config.json");
            Files.Write(Cfg.PathFile, "{}");
            Environment.SetEnvironmentVariable("PROGRAMDATA", Path.Combine(d, "pd"));
            Db.Reset();
            return d;
        }

        public static int BosPort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start(); int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return p;
        }
    }
}
