/*
 * Implements a minimal WebSocket client for text messages over TcpClient, optionally wrapped in
 * TLS. Connect performs the HTTP upgrade handshake and verifies the server's accept key before
 * building the client. SendText and the control replies go through Gonder, which frames, masks and
 * writes under a lock. Receive reads frames, answers ping and close, and joins fragments into one
 * string, keeping its state in locals and reading without a lock.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Alfa
{
    /// <summary>WebSocket istemcisi (ws:// ve wss://): metin çerçeveleri, ping/pong, kapanış.
    /// Sunucu yükseltmeyi reddederse HTTP durumu ve yanıt metniyle istisna atar (ör. "HTTP 403 ...").</summary>
    public class WsClient : IDisposable
    {
        readonly TcpClient _tcp;
        readonly Stream _s;
        readonly object _yazKilit = new object();
        /// <summary>
        /// One shared generator supplies handshake keys and frame masks.
        /// </summary>
        static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        WsClient(TcpClient tcp, Stream s) { _tcp = tcp; _s = s; }

        public static WsClient Connect(string url)
        {
            var u = new Uri(url);
            bool guvenli = u.Scheme == "wss";
            // Uses 443 for wss and 80 for ws when the URL gives the scheme's default port or none.
            int port = u.IsDefaultPort || u.Port <= 0 ? (guvenli ? 443 : 80) : u.Port;
            var tcp = new TcpClient { NoDelay = true };
            // Any failure closes the socket before the exception reaches the caller.
            try
            {
                tcp.Connect(u.Host, port);
                Stream s = tcp.GetStream();
                if (guvenli) { var ssl = new SslStream(s); ssl.AuthenticateAsClient(u.Host); s = ssl; }
                // The 30-second timeout covers only the handshake and is lifted once the upgrade
                // succeeds.
                s.ReadTimeout = 30000;
                // The key is 16 random bytes in Base64, and the server must answer with a hash of
                // it.
                var anahtarB = new byte[16]; Rng.GetBytes(anahtarB);
                string anahtar = Convert.ToBase64String(anahtarB);
                // The Host header carries the port only when it is not the scheme default.
                string istek = "GET " + u.PathAndQuery + " HTTP/1.1\r\nHost: " + u.Host + (u.IsDefaultPort ? "" : ":" + port)
                    + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + anahtar + "\r\nSec-WebSocket-Version: 13\r\n\r\n";
                var b = Encoding.ASCII.GetBytes(istek); s.Write(b, 0, b.Length);

                string basliklar = BaslikOku(s);
                string[] satirlar = basliklar.Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] ilk = satirlar[0].Split(' ');
                // Takes the code from a status line such as "HTTP/1.1 101 Switching Protocols"; a
                // line with no code gives 0.
                int kod = ilk.Length > 1 ? int.Parse(ilk[1]) : 0;
                if (kod != 101)
                {
                    int uzunluk = -1;
                    foreach (string h in satirlar)
                        if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(h.Substring(15).Trim(), out uzunluk);
                    string govde = "";
                    try
                    {
                        // For a rejection, reads the body up to Content-Length, 64 KB or end of
                        // stream, whichever comes first, so the error can include the server's
                        // message. Read errors just leave the body empty.
                        var m = new MemoryStream(); var tampon = new byte[4096]; int n;
                        while ((uzunluk < 0 || m.Length < uzunluk) && m.Length < 65536 && (n = s.Read(tampon, 0, tampon.Length)) > 0) m.Write(tampon, 0, n);
                        govde = Encoding.UTF8.GetString(m.ToArray()).Trim();
                    }
                    catch { }
                    throw new Exception("Sunucu bağlantıyı reddetti: HTTP " + kod + (govde.Length > 0 ? " " + govde : ""));
                }
                // The expected accept value is the Base64 SHA-1 of the key plus the fixed GUID the
                // WebSocket handshake defines.
                string beklenen = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(anahtar + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                bool kabul = false;
                foreach (string h in satirlar)
                    if (h.StartsWith("Sec-WebSocket-Accept:", StringComparison.OrdinalIgnoreCase) && h.Substring(21).Trim() == beklenen) kabul = true;
                if (!kabul) throw new Exception("Sunucunun WebSocket yanıtı geçersiz.");
                // Reads now block indefinitely, since Receive waits for server messages with no
                // deadline.
                s.ReadTimeout = System.Threading.Timeout.Infinite;
                return new WsClient(tcp, s);
            }
            catch { tcp.Close(); throw; }
        }

        static string BaslikOku(Stream s)
        {
            var sb = new StringBuilder();
            // Reads one byte at a time so nothing after the blank line is consumed, and frames
            // sent right after the 101 stay in the stream for Receive. Headers beyond 16384
            // characters, or an early close, throw.
            while (!sb.ToString().EndsWith("\r\n\r\n"))
            {
                int c = s.ReadByte();
                if (c < 0) throw new Exception("Sunucu bağlantıyı kapattı.");
                sb.Append((char)c);
                if (sb.Length > 16384) throw new Exception("Sunucu yanıtı çok uzun.");
            }
            return sb.ToString(0, sb.Length - 4);
        }

        void Gonder(int opcode, byte[] veri)
        {
            var maske = new byte[4]; Rng.GetBytes(maske);
            var m = new MemoryStream();
            // FIN is always set, so each call sends one unfragmented frame.
            m.WriteByte((byte)(0x80 | opcode));
            // Client frames must be masked, so the mask bit is always set. Lengths under 126 fit
            // in the second byte; up to 65535 use 126 plus two big-endian bytes; longer payloads
            // use 127 plus eight. For a 300-byte text the header is 0x81, 0xFE, 0x01, 0x2C.
            if (veri.Length < 126) m.WriteByte((byte)(0x80 | veri.Length));
            else if (veri.Length < 65536) { m.WriteByte(0x80 | 126); m.WriteByte((byte)(veri.Length >> 8)); m.WriteByte((byte)veri.Length); }
            else { m.WriteByte(0x80 | 127); for (int i = 7; i >= 0; i--) m.WriteByte((byte)((long)veri.Length >> (8 * i))); }
            m.Write(maske, 0, 4);
            // Each payload byte is XORed with the mask byte at its position modulo 4.
            for (int i = 0; i < veri.Length; i++) m.WriteByte((byte)(veri[i] ^ maske[i % 4]));
            var b = m.ToArray();
            // The whole frame is built first and written under the lock, so a pong from Receive
            // and a SendText from another thread cannot interleave on the stream.
            lock (_yazKilit) { _s.Write(b, 0, b.Length); _s.Flush(); }
        }

        public void SendText(string s) { Gonder(1, Encoding.UTF8.GetBytes(s ?? "")); }

        void Tam(byte[] b, int n)
        {
            // Loops because Read may return fewer bytes than asked. End of stream throws
            // EndOfStreamException, an IOException that Receive treats as a closed connection.
            for (int o = 0; o < n;) { int r = _s.Read(b, o, n - o); if (r <= 0) throw new EndOfStreamException(); o += r; }
        }

        /// <summary>Sıradaki metin mesajı; bağlantı kapandıysa null.</summary>
        public string Receive()
        {
            var mesaj = new MemoryStream();
            // An I/O error or a disposed stream is reported to the caller as a closed connection,
            // returning null.
            try
            {
                while (true)
                {
                    var h = new byte[2]; Tam(h, 2);
                    // Bit 0x80 of the first byte marks the last fragment; the low four bits are
                    // the opcode.
                    bool son = (h[0] & 0x80) != 0; int op = h[0] & 0x0F;
                    long n = h[1] & 0x7F;
                    if (n == 126) { var e = new byte[2]; Tam(e, 2); n = (e[0] << 8) | e[1]; }
                    else if (n == 127) { var e = new byte[8]; Tam(e, 8); n = 0; foreach (byte x in e) n = (n << 8) | x; }
                    byte[] maske = null;
                    // Server frames are normally unmasked, but a mask is applied if present.
                    if ((h[1] & 0x80) != 0) { maske = new byte[4]; Tam(maske, 4); }
                    var veri = new byte[n]; Tam(veri, (int)n);
                    if (maske != null) for (int i = 0; i < veri.Length; i++) veri[i] ^= maske[i % 4];
                    // A close frame is answered with the same two-byte status code, or an empty
                    // payload if none came, and ends reading with null; a failed answer is
                    // ignored.
                    if (op == 8) { try { Gonder(8, veri.Length >= 2 ? new[] { veri[0], veri[1] } : new byte[0]); } catch { } return null; }
                    // Pings get a pong carrying the same payload and reading continues; pongs are
                    // skipped.
                    if (op == 9) { Gonder(10, veri); continue; }
                    if (op == 10) continue;
                    // Every other frame's payload, continuations included, is appended until a
                    // frame with FIN completes the message.
                    mesaj.Write(veri, 0, veri.Length);
                    if (son) return Encoding.UTF8.GetString(mesaj.ToArray());
                }
            }
            catch (IOException) { return null; }
            catch (ObjectDisposedException) { return null; }
        }

        public void Dispose()
        {
            // Sends a close frame before closing the stream and socket, ignoring errors since the
            // connection may already be gone.
            try { Gonder(8, new byte[] { 0x03, 0xE8 }); } catch { }
            try { _s.Dispose(); } catch { }
            try { _tcp.Close(); } catch { }
        }
    }
}
