// Base of the HTTP stand-ins (backend gateway, WeCom API): an HttpListener on a local prefix
// such as http://127.0.0.1:5081/ that answers each request with JSON.
using Newtonsoft.Json;
using System.Net;
using System.Text;

namespace ELROLIN.StandIns
{
    public abstract class HttpStandInServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        protected HttpStandInServer(string prefix)
        {
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
        }

        public HttpStandInServer Start()
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Answer(context));
                }
            });
            return this;
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                using var memory = new MemoryStream();
                context.Request.InputStream.CopyTo(memory);
                var answer = Handle(context.Request, memory.ToArray());
                var bytes = answer == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = answer == null ? 204 : 200;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes);
            }
            finally
            {
                context.Response.Close();
            }
        }

        /// <summary>The JSON answer for a request, or null for an empty body.</summary>
        protected abstract object Handle(HttpListenerRequest request, byte[] body);

        protected static string Path(HttpListenerRequest request) => request.Url!.AbsolutePath.Trim('/');

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
