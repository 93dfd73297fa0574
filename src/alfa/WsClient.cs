using System;

namespace Alfa
{
    /// <summary>WebSocket istemcisi (ws:// ve wss://, metin çerçeveleri).</summary>
    public class WsClient : IDisposable
    {
        public static WsClient Connect(string url) { throw new NotImplementedException("see issue 5"); }
        public void SendText(string s) { throw new NotImplementedException("see issue 5"); }
        public string Receive() { throw new NotImplementedException("see issue 5"); }
        public void Dispose() { }
    }
}
