// Stand-in for the BrasaVo sign-in and licence server, which can't be had here. It listens on
// this machine and refuses every request (sign-in, registration, licence check, billing) with
// 401 and a JSON error, as a server that knows no user would.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Stubs.Servers
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public RefusingLicenseServer(int port)
        {
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"Acesso recusado: usuário ou licença não reconhecidos.\"}");
                context.Response.StatusCode = 401;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
