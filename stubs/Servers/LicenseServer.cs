// Stand-in for PELBEZA's licence server: it answers every request with a refusal, so no device
// is ever enrolled, verified or granted a seat through it.
using System.Net;
using System.Text;

namespace PELBEZA.Servers
{
    public class LicenseServer : LoopbackServer
    {
        protected override void Answer(HttpListenerContext context)
        {
            byte[] body = Encoding.UTF8.GetBytes("refused");
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
