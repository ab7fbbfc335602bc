// Stand-in for the WeCom (enterprise WeChat) API: "cgi-bin/gettoken" checks the corp id and
// secret against the apps it is started with and issues a token (errcode 40013 for an unknown
// corp id, 40001 for a wrong secret); every other path answers errcode 0 with an echo of what it
// received when access_token is one it issued and still valid, else 40014; a multipart upload
// answers a media_id derived from the file's bytes.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ELROLIN.StandIns
{
    public class WeComApiStandIn : HttpStandInServer
    {
        private readonly IDictionary<string, string> _apps;
        private readonly int _expiresIn;
        private readonly ConcurrentDictionary<string, DateTime> _tokens = new();
        private int _tokenCount;

        public WeComApiStandIn(string prefix, IDictionary<string, string> apps, int expiresIn = 7200) : base(prefix)
        {
            _apps = apps;
            _expiresIn = expiresIn;
        }

        /// <summary>How many tokens were issued.</summary>
        public int TokenCount => _tokenCount;

        protected override object Handle(HttpListenerRequest request, byte[] body)
        {
            var query = request.QueryString;
            if (Path(request) == "cgi-bin/gettoken")
            {
                if (query["corpid"] == null || !_apps.TryGetValue(query["corpid"], out var secret))
                    return new { errcode = 40013, errmsg = "invalid corpid" };
                if (secret != query["corpsecret"])
                    return new { errcode = 40001, errmsg = "invalid credential" };
                var accessToken = Guid.NewGuid().ToString("N");
                _tokens[accessToken] = DateTime.Now.AddSeconds(_expiresIn);
                Interlocked.Increment(ref _tokenCount);
                return new { errcode = 0, errmsg = "ok", access_token = accessToken, expires_in = _expiresIn };
            }

            if (query["access_token"] == null || !_tokens.TryGetValue(query["access_token"], out var expiresAt))
                return new { errcode = 40014, errmsg = "invalid access_token" };
            if (expiresAt < DateTime.Now)
                return new { errcode = 42001, errmsg = "access_token expired" };

            if (request.ContentType?.StartsWith("multipart/form-data") == true)
            {
                var (fieldName, fileName, bytes) = ReadFilePart(request.ContentType, body);
                return new
                {
                    errcode = 0,
                    errmsg = "ok",
                    type = query["type"],
                    media_id = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant(),
                    field_name = fieldName,
                    file_name = fileName,
                    length = bytes.Length
                };
            }

            return new
            {
                errcode = 0,
                errmsg = "ok",
                method = request.HttpMethod,
                path = Path(request),
                query = query.AllKeys.Where(k => k != "access_token").ToDictionary(k => k!, k => query[k]),
                body = Encoding.UTF8.GetString(body)
            };
        }

        /// <summary>The first part of a multipart body that carries a file name.</summary>
        private static (string FieldName, string FileName, byte[] Bytes) ReadFilePart(string contentType, byte[] body)
        {
            var boundary = "--" + contentType.Split("boundary=")[1].Trim('"');
            // Latin-1 maps each byte to one char, so offsets in the text are offsets in the bytes.
            var text = Encoding.Latin1.GetString(body);
            foreach (var part in text.Split(boundary))
            {
                var headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0 || !part.Contains("filename=")) continue;
                var headers = part.Substring(0, headerEnd);
                string Value(string key)
                {
                    var start = headers.IndexOf(key + "=", StringComparison.Ordinal) + key.Length + 1;
                    var value = headers.Substring(start).Split(';', '\r')[0].Trim().Trim('"');
                    return Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(value));
                }
                var content = part.Substring(headerEnd + 4);
                if (content.EndsWith("\r\n")) content = content[..^2];
                return (Value(" name"), Value("filename"), Encoding.Latin1.GetBytes(content));
            }
            return ("", "", Array.Empty<byte>());
        }
    }
}
