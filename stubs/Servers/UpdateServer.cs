// Stand-in for PELBEZA's update server: serves the files of one folder (the manifest and the
// packages it names) on 127.0.0.1, and counts the requests it gets.
using System.IO;
using System.Net;
using System.Threading;

namespace PELBEZA.Servers
{
    public class UpdateServer : LoopbackServer
    {
        private readonly string _folder;
        private int _requests;

        public UpdateServer(string folder) { _folder = Path.GetFullPath(folder); }

        public int Requests => _requests;

        protected override void Answer(HttpListenerContext context)
        {
            Interlocked.Increment(ref _requests);
            string name = Path.GetFileName(context.Request.Url.AbsolutePath);
            string path = Path.Combine(_folder, name);
            if (name.Length == 0 || !File.Exists(path))
            {
                context.Response.StatusCode = 404;
                return;
            }

            byte[] body = File.ReadAllBytes(path);
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
