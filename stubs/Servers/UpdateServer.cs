// Stand-in for the BrasaVo update server, which can't be had here. It listens on this machine,
// answers GET /version with the release info (latestVersion, downloadUrl, releaseNotes) when the
// X-Plugin-Key header is sent, and serves the installer bytes at /download.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Stubs.Servers
{
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _version;
        private readonly byte[] _installer;

        public UpdateServer(int port, string version, byte[] installer)
        {
            Url = "http://127.0.0.1:" + port + "/";
            _version = version;
            _installer = installer;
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
                var response = context.Response;
                byte[] body;
                if (context.Request.Headers["X-Plugin-Key"] == null)
                {
                    response.StatusCode = 401;
                    body = new byte[0];
                }
                else if (context.Request.Url.AbsolutePath == "/version")
                {
                    response.ContentType = "application/json";
                    body = Encoding.UTF8.GetBytes("{\"latestVersion\":\"" + _version + "\",\"downloadUrl\":\"" + Url +
                        "download\",\"releaseNotes\":\"Versão " + _version + "\"}");
                }
                else if (context.Request.Url.AbsolutePath == "/download")
                {
                    response.ContentType = "application/octet-stream";
                    body = _installer;
                }
                else
                {
                    response.StatusCode = 404;
                    body = new byte[0];
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
