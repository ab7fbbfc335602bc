// Stand-in for the platform's backend gateway: "auth/login" checks the login name and password
// against the accounts it is started with and issues a new access token; every other path echoes
// what it received when the Bearer token is one it issued and still valid (a limited-use token
// only as many times as asked), else answers a failure. "nocontent" answers an empty body.
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace ELROLIN.StandIns
{
    public class BackendGatewayStandIn : HttpStandInServer
    {
        private record Token(DateTime ExpiresAt, int UsesLeft);

        private readonly IDictionary<string, string> _accounts;
        private readonly int _expiresIn;
        private readonly ConcurrentDictionary<string, Token> _tokens = new();
        private int _loginCount;

        public BackendGatewayStandIn(string prefix, IDictionary<string, string> accounts, int expiresIn = 7200) : base(prefix)
        {
            _accounts = accounts;
            _expiresIn = expiresIn;
        }

        /// <summary>How many logins succeeded.</summary>
        public int LoginCount => _loginCount;

        protected override object Handle(HttpListenerRequest request, byte[] body)
        {
            var text = Encoding.UTF8.GetString(body);
            var path = Path(request);
            if (path == "auth/login")
            {
                var login = JObject.Parse(text);
                var name = (string)login["loginName"];
                if (name == null || !_accounts.TryGetValue(name, out var password) || password != (string)login["passWord"])
                    return new { Success = false, Code = 1002, Message = "账号或密码错误" };
                var limitUseQty = (int?)login["limitUseQty"] ?? 0;
                var accessToken = Guid.NewGuid().ToString("N");
                _tokens[accessToken] = new Token(DateTime.Now.AddSeconds(_expiresIn), limitUseQty > 0 ? limitUseQty : int.MaxValue);
                Interlocked.Increment(ref _loginCount);
                return new { Success = true, Code = 0, Message = "", Data = new { access_token = accessToken, expires_in = _expiresIn } };
            }

            var authorization = request.Headers["Authorization"] ?? "";
            var bearer = authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "";
            if (!_tokens.TryGetValue(bearer, out var token) || token.ExpiresAt < DateTime.Now || token.UsesLeft <= 0)
                return new { Success = false, Code = 401, Message = "token无效或已过期" };
            _tokens[bearer] = token with { UsesLeft = token.UsesLeft - 1 };
            if (path == "nocontent") return null;

            return new
            {
                Success = true,
                Code = 0,
                Message = "",
                Data = new
                {
                    method = request.HttpMethod,
                    path,
                    query = request.Url!.Query.TrimStart('?'),
                    body = text,
                    customer_id = request.Headers["BRIVELIN-CUSTOMER-ID"],
                    headers = request.Headers.AllKeys.ToDictionary(k => k!, k => request.Headers[k])
                }
            };
        }
    }
}
