// Stand-in for PELBEZA's outside servers: the HTTP listener both replacements share, bound to
// 127.0.0.1 on a free port.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PELBEZA.Servers
{
    public abstract class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        protected LoopbackServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The address to put in the setting that points PELBEZA at this server.</summary>
        public string BaseUrl { get; }

        protected abstract void Answer(HttpListenerContext context);

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch { return; }
                try { Answer(context); }
                catch { context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
