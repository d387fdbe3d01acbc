using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welrovan.Quatrix.Entity;
using Welrovan.Quatrix.Enumeration;

namespace Welrovan.Quatrix
{
    /// <summary>
    /// Anything that talks to the service; Referer is the service's base address.
    /// </summary>
    public interface IQuatrixRequest
    {
        string Referer { get; }
    }

    /// <summary>
    /// A session with the service: plain JSON over HTTP, the session id in the X-Session header.
    /// Saved to disk by BinaryFormatter; the password only with RememberMe.
    /// </summary>
    [Serializable]
    public class QApi : IQuatrixRequest
    {
        public const int KEEP_ALIVE_PERIOD = 60000;

        [NonSerialized] private string password;
        [NonSerialized] private string session;
        [NonSerialized] private SessionStatus status;
        [NonSerialized] private Profile profile;
        [NonSerialized] private AccountInfo accountInfo;
        [NonSerialized] private Timer keepAlive;
        private string savedPassword;

        public string Host { get; private set; }
        public string Email { get; set; }
        public string Password { get { return password; } set { password = value; } }
        public string AuthCode { get; set; }
        public string UserAgent { get; set; }
        public RememberOptions Remember { get; set; }
        public SessionStatus Status { get { return status; } private set { status = value; } }
        public Profile Profile { get { return profile; } }
        public string Referer { get { return Host; } }

        /// <summary>
        /// Account info, with its identity providers; read from the service on first use.
        /// </summary>
        public AccountInfo AccountInfo
        {
            get { return accountInfo ?? (accountInfo = Call("GET", "/api/account", null).ToObject<AccountInfo>()); }
        }

        /// <summary>
        /// While true, the session is kept alive on the service.
        /// </summary>
        public bool KeepAlive
        {
            get { return keepAlive != null; }
            set
            {
                if (value == KeepAlive)
                    return;
                if (value)
                    keepAlive = new Timer(_ => Ping(), null, KEEP_ALIVE_PERIOD, KEEP_ALIVE_PERIOD);
                else
                {
                    keepAlive.Dispose();
                    keepAlive = null;
                }
            }
        }

        /// <summary>
        /// Takes a host with or without scheme (https by default) and reads its account info.
        /// </summary>
        public QApi(string host)
        {
            host = host.Trim();
            if (!host.Contains("://"))
                host = "https://" + host;
            Host = new Uri(host).GetLeftPart(UriPartial.Authority);
            var info = AccountInfo;
        }

        /// <summary>
        /// Sends e-mail and password, or AuthCode while the service waits for a code, PIN or
        /// forced two-factor enrolment. False while the service asks for such a code.
        /// </summary>
        public bool Login()
        {
            JToken answer;
            if (Status > SessionStatus.expectingLogin && Status < SessionStatus.loggedOut)
                answer = Call("POST", "/api/login/code", new { code = AuthCode });
            else
            {
                new MailAddress(Email ?? string.Empty);
                session = null;
                answer = Call("POST", "/api/login", new { email = Email, password = Password });
            }
            return Open(answer);
        }

        /// <summary>
        /// Signs in with a token an identity provider handed back; the address becomes the one
        /// the service signed in.
        /// </summary>
        public bool LoginWithToken(string token)
        {
            session = null;
            if (!Open(Call("POST", "/api/login/token", new { token })))
                return false;
            Email = profile.email;
            return true;
        }

        public void Logout()
        {
            KeepAlive = false;
            var open = session;
            session = null;
            Status = SessionStatus.loggedOut;
            if (open != null)
                Call("POST", "/api/logout", null, open);
        }

        bool Open(JToken answer)
        {
            session = (string)answer["session"];
            Status = (SessionStatus)Enum.Parse(typeof(SessionStatus), (string)answer["status"]);
            if (Status != SessionStatus.loggedIn)
                return false;
            profile = Call("GET", "/api/profile", null).ToObject<Profile>();
            profile.Api = this;
            profile.home.Api = this;
            return true;
        }

        void Ping()
        {
            try
            {
                Call("POST", "/api/keepalive", null);
            }
            catch (Exception e)
            {
                Diagnostics.Logger.GetInstance().Error("quatrix-api", e);
            }
        }

        internal HttpWebRequest CreateRequest(string method, string path, string sessionId = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(Host + path);
            request.Method = method;
            request.UserAgent = UserAgent;
            request.Accept = "application/json";
            if ((sessionId ?? session) != null)
                request.Headers["X-Session"] = sessionId ?? session;
            return request;
        }

        internal JToken Call(string method, string path, object body, string sessionId = null)
        {
            var request = CreateRequest(method, path, sessionId);
            byte[] data = body == null ? null : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            request.ContentType = "application/json";
            return Send(request, data);
        }

        /// <summary>
        /// Sends the request and reads its JSON answer; an error answer becomes the exception of
        /// its code.
        /// </summary>
        internal static JToken Send(HttpWebRequest request, byte[] data)
        {
            try
            {
                if (data != null || request.Method != "GET")
                {
                    request.ContentLength = data == null ? 0 : data.Length;
                    using (var stream = request.GetRequestStream())
                        if (data != null)
                            stream.Write(data, 0, data.Length);
                }
                using (var response = request.GetResponse())
                    return Read(response);
            }
            catch (WebException e) when (e.Response != null)
            {
                JToken error;
                using (e.Response)
                    try { error = Read(e.Response); }
                    catch (JsonException) { throw e; }
                throw Error(error);
            }
        }

        static JToken Read(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var text = reader.ReadToEnd();
                return text.Length == 0 ? new JObject() : JToken.Parse(text);
            }
        }

        static QuatrixException Error(JToken error)
        {
            var code = (int)error["code"];
            var message = (string)error["msg"];
            switch (code)
            {
                case 10: return new QuatrixAuthorizationException(message, code);
                case 20: return new QuatrixParameterException(message, code);
                case 30: return new QuatrixContactExistsException(message, code);
                case 50:
                case 90: return new QuatrixNotAllowedException(message, code);
                case 60: return new QuatrixBlacklistException(message, code, (string)error["ip"]);
                default: return new QuatrixException(message, code);
            }
        }

        [OnSerializing]
        void OnSerializing(StreamingContext context)
        {
            savedPassword = Remember == RememberOptions.RememberMe ? password : null;
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            password = savedPassword;
        }
    }

    public static class QSession
    {
        /// <summary>
        /// Asks the service to send a password reset to the e-mail; returns the service's message.
        /// </summary>
        public static string ResetPassword(string host, string email)
        {
            var api = new QApi(host);
            return (string)api.Call("POST", "/api/password/reset", new { email })["msg"];
        }
    }
}
