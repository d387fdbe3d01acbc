// Stand-in for the file-sharing service the add-in talks to: accounts from accounts.json,
// sessions with e-mailed codes, PINs and forced two-factor enrolment, an identity provider,
// contacts, folders, chunked uploads stored on disk, shares and add-in updates.
// Each code it "sends" is printed on the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;

namespace QuatrixServer
{
    public class ApiError : Exception
    {
        public int Status, Code;
        public string Ip;
        public ApiError(int status, int code, string message, string ip = null) : base(message) { Status = status; Code = code; Ip = ip; }
    }

    class Session { public JObject Account; public string Id, Status, Code; public DateTime Seen; }

    class Node { public string Id, Name, Parent, Owner; public bool Folder; public long Size; }

    class Upload { public string Id, Parent, Name, Owner; public long Size; }

    public class Server
    {
        readonly HttpListener listener = new HttpListener();
        readonly JObject data;
        readonly string root, updates;
        readonly TimeSpan timeout;
        readonly object sync = new object();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();
        readonly Dictionary<string, List<string>> shares = new Dictionary<string, List<string>>();
        Thread accept;
        volatile bool stopped;
        int next;

        public string Base { get; private set; }

        public Server(string address, int port, string dataFolder, string updateFolder, int sessionSeconds = 600)
        {
            Base = string.Format("http://{0}:{1}", address, port);
            listener.Prefixes.Add(Base + "/");
            data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json")));
            root = dataFolder;
            updates = updateFolder;
            timeout = TimeSpan.FromSeconds(sessionSeconds);
            // Nodes live in memory and their ids start again at each start, so files left by an
            // earlier run are dropped.
            if (Directory.Exists(Path.Combine(root, "files")))
                Directory.Delete(Path.Combine(root, "files"), true);
            Directory.CreateDirectory(Path.Combine(root, "files"));
            foreach (JObject account in data["accounts"])
            {
                account["home"] = NewNode(null, "Home", account, true).Id;
                foreach (JObject contact in account["contacts"] ?? new JArray())
                    contact["id"] = NewId();
                account["contacts"] = account["contacts"] ?? new JArray();
            }
        }

        public void Start()
        {
            listener.Start();
            accept = new Thread(() =>
            {
                while (!stopped)
                {
                    try
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (HttpListenerException) { }
                    catch (ObjectDisposedException) { }
                }
            }) { IsBackground = true };
            accept.Start();
        }

        /// <summary>
        /// Closes the listener and waits for the accept loop to end. The loop checks its own flag,
        /// since Mono's listener still reports IsListening once closed.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            listener.Close();
            accept.Join();
        }

        static void Print(string format, params object[] args)
        {
            Console.WriteLine(format, args);
            Console.Out.Flush();
        }

        string NewId() { return "n" + Interlocked.Increment(ref next); }

        Node NewNode(string parent, string name, JObject owner, bool folder, long size = 0)
        {
            var node = new Node { Id = NewId(), Parent = parent, Name = name, Owner = (string)owner["email"], Folder = folder, Size = size };
            lock (sync) nodes[node.Id] = node;
            return node;
        }

        static JObject Meta(Node node) { return new JObject { ["id"] = node.Id, ["name"] = node.Name, ["size"] = node.Size }; }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var json = body.Length > 0 && request.ContentType == "application/json" ? JObject.Parse(Encoding.UTF8.GetString(body.ToArray())) : new JObject();
                var result = Route(request, response, json, body);
                if (result != null)
                    Write(response, 200, result.ToString(Formatting.None));
            }
            catch (ApiError e)
            {
                Write(response, e.Status, new JObject { ["code"] = e.Code, ["msg"] = e.Message, ["ip"] = e.Ip }.ToString(Formatting.None));
            }
            catch (Exception e)
            {
                Print("error: {0}", e);
                Write(response, 500, new JObject { ["code"] = 1, ["msg"] = e.Message }.ToString(Formatting.None));
            }
        }

        static void Write(HttpListenerResponse response, int status, string text, string type = "application/json")
        {
            Write(response, status, Encoding.UTF8.GetBytes(text), type);
        }

        static void Write(HttpListenerResponse response, int status, byte[] bytes, string type)
        {
            try
            {
                response.StatusCode = status;
                response.ContentType = type;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception) { }
        }

        JToken Route(HttpListenerRequest request, HttpListenerResponse response, JObject json, MemoryStream body)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var route = request.HttpMethod + " " + Regex.Replace(path, @"/n\d+|/\d+\.\d+\.\d+|/[^/]+\.msi$", "/*");
            var id = path.Split('/').LastOrDefault(p => Regex.IsMatch(p, @"^n\d+$"));
            switch (route)
            {
                case "GET /api/account":
                    return new JObject { ["idps"] = new JArray(data["idps"].Select(i => new JObject { ["name"] = i["name"], ["url"] = Base + "/idp/login" })) };
                case "POST /api/login": return Login(json, request);
                case "POST /api/login/code": return Code(Pending(request), (string)json["code"]);
                case "POST /api/login/token": return Token((string)json["token"]);
                case "POST /api/2fa": return Enrol(Pending(request));
                case "POST /api/logout":
                    lock (sync) sessions.Remove(request.Headers["X-Session"] ?? string.Empty);
                    return new JObject();
                case "POST /api/keepalive": Account(request); return new JObject();
                case "POST /api/password/reset":
                    Print("password reset sent to {0}", json["email"]);
                    return new JObject { ["msg"] = "If the account exists, a reset link was sent to " + json["email"] };
                case "GET /api/profile":
                    {
                        var account = Account(request);
                        return new JObject
                        {
                            ["email"] = account["email"], ["operations"] = account["operations"] ?? 0,
                            ["force_plugin_update"] = account["force_plugin_update"] ?? false, ["home"] = Meta(nodes[(string)account["home"]])
                        };
                    }
                case "GET /api/contacts": return Account(request)["contacts"];
                case "POST /api/contacts": return AddContact(Account(request), (string)json["email"], (string)json["name"]);
                case "POST /api/folder":
                    {
                        var account = Account(request);
                        return Meta(NewNode(Owned(account, (string)json["parent"]).Id, (string)json["name"], account, true));
                    }
                case "POST /api/upload": return NewUpload(Account(request), json);
                case "GET /api/upload/*": return Offset(Find(Account(request), id));
                case "PUT /api/upload/*": return Chunk(Find(Account(request), id), long.Parse(request.QueryString["offset"]), body.ToArray());
                case "POST /api/upload/*/finish": return Finish(Find(Account(request), id));
                case "DELETE /api/file/*": return Delete(Account(request), id);
                case "POST /api/share": return Share(Account(request), json);
                case "GET /share/*": Write(response, 200, Listing(id), "text/plain"); return null;
                case "GET /share/*/*":
                    {
                        var share = path.Split('/')[2];
                        if (!shares.ContainsKey(share) || !Listing(share).Contains("/" + id + "\n"))
                            throw new ApiError(404, 40, "No such file in the share");
                        Write(response, 200, File.ReadAllBytes(Path.Combine(root, "files", id)), "application/octet-stream");
                        return null;
                    }
                case "GET /idp/login":
                    {
                        var token = Guid.NewGuid().ToString("N");
                        lock (sync) tokens[token] = (string)data["idps"][0]["account"];
                        Print("identity provider hands back token {0}", token);
                        response.Redirect(request.QueryString["return"] + "?token=" + token);
                        response.Close();
                        return null;
                    }
                case "GET /api/app/update/outlookplugin/*": return Update(Version.Parse(path.Split('/').Last()));
                case "GET /updates/*":
                    Write(response, 200, File.ReadAllBytes(Path.Combine(updates, Path.GetFileName(path))), "application/octet-stream");
                    return null;
            }
            throw new ApiError(404, 40, "Unknown request " + request.HttpMethod + " " + path);
        }

        JToken Login(JObject json, HttpListenerRequest request)
        {
            var account = data["accounts"].Cast<JObject>().FirstOrDefault(a => string.Equals((string)a["email"], (string)json["email"], StringComparison.OrdinalIgnoreCase));
            if (account == null || (string)account["password"] != (string)json["password"])
                throw new ApiError(400, 70, "Wrong e-mail or password");
            switch ((string)account["mode"])
            {
                case "denied": throw new ApiError(403, 90, "Login is not allowed for this account");
                case "blacklist": throw new ApiError(403, 60, "Your address is blacklisted", request.RemoteEndPoint.Address.ToString());
                case "code": return Open(account, "expectingAuthenticationResponse", SendCode(account));
                case "pin": return Open(account, "expectingPinResponse", (string)account["pin"]);
                case "forced": return Open(account, "expectingForcedAuthenticationResponse", null);
                default: return Open(account, "loggedIn", null);
            }
        }

        static string SendCode(JObject account)
        {
            var code = new Random().Next(0, 1000000).ToString("D6");
            Print("code for {0}: {1}", account["email"], code);
            return code;
        }

        JToken Open(JObject account, string status, string code)
        {
            var session = new Session { Account = account, Id = Guid.NewGuid().ToString("N"), Status = status, Code = code, Seen = DateTime.UtcNow };
            lock (sync) sessions[session.Id] = session;
            Print("session {0} for {1}: {2}", session.Id, account["email"], status);
            return new JObject { ["session"] = session.Id, ["status"] = status };
        }

        Session Find(HttpListenerRequest request)
        {
            Session session;
            lock (sync)
                if (sessions.TryGetValue(request.Headers["X-Session"] ?? string.Empty, out session) && DateTime.UtcNow - session.Seen < timeout)
                {
                    session.Seen = DateTime.UtcNow;
                    return session;
                }
            throw new ApiError(401, 10, "Session has expired or does not exist");
        }

        Session Pending(HttpListenerRequest request)
        {
            var session = Find(request);
            if (session.Status == "loggedIn")
                throw new ApiError(400, 20, "Session is already signed in");
            return session;
        }

        JObject Account(HttpListenerRequest request)
        {
            var session = Find(request);
            if (session.Status != "loggedIn")
                throw new ApiError(401, 10, "Session is not signed in");
            return session.Account;
        }

        JToken Code(Session session, string code)
        {
            bool pin = session.Status == "expectingPinResponse";
            if (!Regex.IsMatch(code ?? string.Empty, pin ? @"^\d{5}$" : @"^\d{6}$"))
                throw new ApiError(400, 20, pin ? "PIN must be 5 digits" : "Code must be 6 digits");
            if (session.Code == null || code != session.Code)
                throw pin ? new ApiError(400, 84, "Wrong PIN") : new ApiError(400, 83, "Wrong code");
            session.Status = "loggedIn";
            Print("session for {0}: loggedIn", session.Account["email"]);
            return new JObject { ["session"] = session.Id, ["status"] = session.Status };
        }

        JToken Enrol(Session session)
        {
            if (session.Status != "expectingForcedAuthenticationResponse")
                throw new ApiError(400, 20, "Two-factor enrolment is not expected");
            session.Code = new Random().Next(0, 1000000).ToString("D6");
            Print("authenticator code for {0}: {1}", session.Account["email"], session.Code);
            var qr = new PngByteQRCode(new QRCodeGenerator().CreateQrCode("otpauth://totp/" + session.Account["email"] + "?code=" + session.Code, QRCodeGenerator.ECCLevel.M));
            return new JObject { ["qr"] = Convert.ToBase64String(qr.GetGraphic(4)) };
        }

        JToken Token(string token)
        {
            string email;
            lock (sync)
                if (token == null || !tokens.TryGetValue(token, out email) || !tokens.Remove(token))
                    throw new ApiError(400, 70, "Token is not valid");
            return Open(data["accounts"].Cast<JObject>().First(a => (string)a["email"] == email), "loggedIn", null);
        }

        JToken AddContact(JObject account, string email, string name)
        {
            if (!Regex.IsMatch(email ?? string.Empty, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                throw new ApiError(400, 20, "Invalid e-mail " + email);
            var contacts = (JArray)account["contacts"];
            lock (sync)
            {
                if (contacts.Any(c => string.Equals((string)c["email"], email, StringComparison.OrdinalIgnoreCase)))
                    throw new ApiError(400, 30, "Contact " + email + " already exists");
                var contact = new JObject { ["id"] = NewId(), ["email"] = email, ["name"] = name };
                contacts.Add(contact);
                Print("contact created for {0}: {1}", account["email"], email);
                return contact;
            }
        }

        Node Owned(JObject account, string id)
        {
            Node node;
            lock (sync)
                if (id != null && nodes.TryGetValue(id, out node) && node.Owner == (string)account["email"])
                    return node;
            throw new ApiError(404, 40, "No such file or folder " + id);
        }

        JToken NewUpload(JObject account, JObject json)
        {
            var upload = new Upload { Id = NewId(), Parent = Owned(account, (string)json["parent"]).Id, Name = (string)json["name"], Size = (long)json["size"], Owner = (string)account["email"] };
            File.WriteAllBytes(Part(upload), new byte[0]);
            lock (sync) uploads[upload.Id] = upload;
            return Offset(upload);
        }

        string Part(Upload upload) { return Path.Combine(root, "files", upload.Id + ".part"); }

        Upload Find(JObject account, string id)
        {
            Upload upload;
            lock (sync)
                if (id != null && uploads.TryGetValue(id, out upload) && upload.Owner == (string)account["email"])
                    return upload;
            throw new ApiError(404, 40, "No such upload " + id);
        }

        JToken Offset(Upload upload)
        {
            return new JObject { ["id"] = upload.Id, ["offset"] = new FileInfo(Part(upload)).Length };
        }

        JToken Chunk(Upload upload, long offset, byte[] bytes)
        {
            lock (upload)
            {
                if (offset != new FileInfo(Part(upload)).Length || offset + bytes.Length > upload.Size)
                    throw new ApiError(400, 20, "Chunk does not fit at offset " + offset);
                using (var file = new FileStream(Part(upload), FileMode.Append))
                    file.Write(bytes, 0, bytes.Length);
            }
            return Offset(upload);
        }

        JToken Finish(Upload upload)
        {
            if (new FileInfo(Part(upload)).Length != upload.Size)
                throw new ApiError(400, 20, "Upload is not complete");
            var node = new Node { Id = upload.Id, Parent = upload.Parent, Name = upload.Name, Owner = upload.Owner, Size = upload.Size };
            File.Move(Part(upload), Path.Combine(root, "files", node.Id));
            lock (sync)
            {
                uploads.Remove(upload.Id);
                nodes[node.Id] = node;
            }
            Print("file stored: {0} ({1} bytes)", node.Name, node.Size);
            return Meta(node);
        }

        JToken Delete(JObject account, string id)
        {
            var node = Owned(account, id);
            lock (sync)
                foreach (var child in nodes.Values.Where(n => n.Parent == id).ToList())
                    Delete(account, child.Id);
            lock (sync) nodes.Remove(id);
            if (!node.Folder)
                File.Delete(Path.Combine(root, "files", id));
            Print("deleted: {0}", node.Name);
            return new JObject();
        }

        JToken Share(JObject account, JObject json)
        {
            var ids = json["ids"].Select(i => Owned(account, (string)i).Id).ToList();
            var known = ((JArray)account["contacts"]).Select(c => (string)c["id"]).ToList();
            var to = json["contacts"].Select(c => (string)c).ToList();
            if (ids.Count == 0 || to.Any(c => !known.Contains(c)))
                throw new ApiError(400, 20, "Share needs files and known contacts");
            var id = NewId();
            lock (sync) shares[id] = ids;
            Print("share {0} of {1} item(s) with {2}", id, ids.Count, string.Join(", ", account["contacts"].Where(c => to.Contains((string)c["id"])).Select(c => c["email"])));
            return new JObject { ["id"] = id, ["url"] = Base + "/share/" + id };
        }

        /// <summary>
        /// One line a shared file: its path in the share and its download address.
        /// </summary>
        string Listing(string share)
        {
            List<string> ids;
            if (!shares.TryGetValue(share ?? string.Empty, out ids))
                throw new ApiError(404, 40, "No such share");
            var text = new StringBuilder();
            Action<Node, string> add = null;
            add = (node, prefix) =>
            {
                if (node.Folder)
                    foreach (var child in nodes.Values.Where(n => n.Parent == node.Id).ToList())
                        add(child, prefix + node.Name + "/");
                else
                    text.AppendFormat("{0}{1} {2}/share/{3}/{4}\n", prefix, node.Name, Base, share, node.Id);
            };
            lock (sync)
                foreach (var id in ids.Where(nodes.ContainsKey))
                    add(nodes[id], string.Empty);
            return text.ToString();
        }

        JToken Update(Version current)
        {
            var newest = (Directory.Exists(updates ?? string.Empty) ? Directory.GetFiles(updates) : new string[0])
                .Select(f => new { file = Path.GetFileName(f), match = Regex.Match(Path.GetFileName(f), @"\d+\.\d+\.\d+") })
                .Where(f => f.match.Success && Version.Parse(f.match.Value) > current)
                .OrderByDescending(f => Version.Parse(f.match.Value)).FirstOrDefault();
            if (newest == null)
                throw new ApiError(404, 40, "No newer version");
            return new JObject { ["url"] = Base + "/updates/" + newest.file };
        }
    }
}
