// STAND-IN: sc.exe, the Windows Service Control Manager's command line, which does not exist here.
// create / config / description / failure / start / stop / delete / query on services kept in a file
// (hizmetler.json beside sc.exe, or the file named by SC_DOSYA), with sc's messages and exit codes
// (1060 no such service, 1073 already exists, 1056 already running, 1062 not started). It keeps the state
// only: it does not run the service's program. Put its folder on PATH: PATH=$PWD/stubs/sc/bin/Debug/net48:$PATH
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Sc
{
    public static class Program
    {
        static int Cik(int kod, string metin) { Console.WriteLine(metin); return kod; }

        public static int Main(string[] a)
        {
            string dosya = Environment.GetEnvironmentVariable("SC_DOSYA") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hizmetler.json");
            var js = new JavaScriptSerializer();
            var hepsi = File.Exists(dosya) ? js.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(dosya)) : new Dictionary<string, Dictionary<string, string>>();
            if (a.Length < 2) return Cik(1639, "DESCRIPTION:\n        SC is a command line program used for communicating with the\n        Service Control Manager and services.");
            string komut = a[0].ToLowerInvariant(), ad = a[1];
            // "anahtar= değer" çiftleri
            var ayar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i + 1 < a.Length; i++) if (a[i].EndsWith("=")) { ayar[a[i].TrimEnd('=')] = a[i + 1]; i++; }
            Dictionary<string, string> h;
            bool var = hepsi.TryGetValue(ad, out h);
            int sonuc;
            if (komut == "create")
            {
                if (var) return Cik(1073, "[SC] CreateService FAILED 1073:\n\nThe specified service already exists.");
                hepsi[ad] = h = new Dictionary<string, string> { { "durum", "STOPPED" } };
                foreach (var kv in ayar) h[kv.Key] = kv.Value;
                sonuc = Cik(0, "[SC] CreateService SUCCESS");
            }
            else if (!var) return Cik(1060, "[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.");
            else if (komut == "query") return Cik(0, "SERVICE_NAME: " + ad + "\n" + string.Join("\n", h.Select(kv => "        " + kv.Key.ToUpperInvariant() + " : " + kv.Value)));
            else if (komut == "config") { foreach (var kv in ayar) h[kv.Key] = kv.Value; sonuc = Cik(0, "[SC] ChangeServiceConfig SUCCESS"); }
            else if (komut == "description") { h["description"] = a.Length > 2 ? a[2] : ""; sonuc = Cik(0, "[SC] ChangeServiceConfig2 SUCCESS"); }
            else if (komut == "failure") { foreach (var kv in ayar) h["failure-" + kv.Key] = kv.Value; sonuc = Cik(0, "[SC] ChangeServiceConfig2 SUCCESS"); }
            else if (komut == "start")
            {
                if (h["durum"] == "RUNNING") return Cik(1056, "[SC] StartService FAILED 1056:\n\nAn instance of the service is already running.");
                // Start and stop change the stored state at once, though the printed state says
                // START_PENDING or STOP_PENDING. The real sc only sends the request, and the
                // service reaches RUNNING or STOPPED when its program reports in.
                h["durum"] = "RUNNING"; sonuc = Cik(0, "SERVICE_NAME: " + ad + "\n        STATE              : 2  START_PENDING");
            }
            else if (komut == "stop")
            {
                if (h["durum"] != "RUNNING") return Cik(1062, "[SC] ControlService FAILED 1062:\n\nThe service has not been started.");
                h["durum"] = "STOPPED"; sonuc = Cik(0, "SERVICE_NAME: " + ad + "\n        STATE              : 3  STOP_PENDING");
            }
            else if (komut == "delete") { hepsi.Remove(ad); sonuc = Cik(0, "[SC] DeleteService SUCCESS"); }
            else return Cik(1639, "[SC] Bilinmeyen komut: " + komut);
            File.WriteAllText(dosya, js.Serialize(hepsi));
            return sonuc;
        }
    }
}
