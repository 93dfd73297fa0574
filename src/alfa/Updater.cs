using System;

namespace Alfa
{
    public static class License
    {
        public static string CloudUrl;
    }

    /// <summary>Buluttaki güncelleme kanalından kendini güncelleme.</summary>
    public static class Updater
    {
        public static string Root, Channel, DefaultVersion;
        public static string[] Never = new string[0];
        public static void Start(bool hemen) { throw new NotImplementedException("see issue 5"); }
    }
}
