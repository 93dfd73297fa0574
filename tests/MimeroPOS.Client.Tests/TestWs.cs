using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MimeroPOS.Client.Tests
{
    /// <summary>Testin içinde tek bağlantılık WebSocket sunucusu; bağlantıyı verilen işleyici yürütür.</summary>
    class TestWs : IDisposable
    {
        readonly TcpListener _l = new TcpListener(IPAddress.Loopback, 0);
        public int Port { get { return ((IPEndPoint)_l.LocalEndpoint).Port; } }
        public string IstekSatiri;
        Stream _s;

        public TestWs(Action<TestWs> isle, string ret = null)
        {
            _l.Start();
            new Thread(() =>
            {
                try
                {
                    using (var c = _l.AcceptTcpClient())
                    {
                        _s = c.GetStream();
                        var sb = new StringBuilder();
                        while (!sb.ToString().EndsWith("\r\n\r\n")) sb.Append((char)_s.ReadByte());
                        IstekSatiri = sb.ToString().Split('\r')[0];
                        if (ret != null) { Yaz("HTTP/1.1 403 Forbidden\r\nContent-Length: " + Encoding.UTF8.GetByteCount(ret) + "\r\n\r\n" + ret); return; }
                        string k = System.Text.RegularExpressions.Regex.Match(sb.ToString(), "Sec-WebSocket-Key: (.*)\r").Groups[1].Value;
                        Yaz("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "
                            + Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(k + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"))) + "\r\n\r\n");
                        isle(this);
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        void Yaz(string s) { var b = Encoding.UTF8.GetBytes(s); _s.Write(b, 0, b.Length); }

        /// <summary>Sunucudan maskesiz çerçeve.</summary>
        public void Gonder(int op, string metin)
        {
            var b = Encoding.UTF8.GetBytes(metin);
            var m = new MemoryStream(); m.WriteByte((byte)(0x80 | op));
            if (b.Length < 126) m.WriteByte((byte)b.Length); else { m.WriteByte(126); m.WriteByte((byte)(b.Length >> 8)); m.WriteByte((byte)b.Length); }
            m.Write(b, 0, b.Length);
            _s.Write(m.ToArray(), 0, (int)m.Length);
        }

        /// <summary>İstemciden maskeli çerçeve: (opcode, metin).</summary>
        public Tuple<int, string> Al()
        {
            int b0 = _s.ReadByte(), b1 = _s.ReadByte();
            long n = b1 & 0x7F;
            if (n == 126) n = (_s.ReadByte() << 8) | _s.ReadByte();
            else if (n == 127) { n = 0; for (int i = 0; i < 8; i++) n = (n << 8) | (uint)_s.ReadByte(); }
            var mk = new byte[4]; for (int i = 0; i < 4; i++) mk[i] = (byte)_s.ReadByte();
            var v = new byte[n]; for (int i = 0; i < n; i++) v[i] = (byte)(_s.ReadByte() ^ mk[i % 4]);
            Assert((b1 & 0x80) != 0);
            return Tuple.Create(b0 & 0x0F, Encoding.UTF8.GetString(v));
        }

        static void Assert(bool b) { if (!b) throw new Exception("maskesiz istemci çerçevesi"); }

        public void Dispose() { _l.Stop(); }
    }
}
