// Stand-in for the program's web service (the server at the preference CustomURL): it serves one data folder on
// 127.0.0.1 at a free port (Url), in the program's process, as the session servers it starts must be there. Start-up,
// sign-in, listings, downloads, uploads and the multi-user lobby are answered from the data folder and the requests
// (the README gives the folder's layout). It requires user licences, unless the data folder names another functionality,
// and issues none: every License/* call is refused.
// MultiUserSessions/Start starts a session server (SessionServer) for the session on a free port.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using UnityEngine;

namespace StandIns
{
    public sealed partial class WebService : IDisposable
    {
        class Reply
        {
            public int Status = 200;
            public string Type = "text/plain";
            public byte[] Body = new byte[0];
            public string Cookie;

            public static Reply Text(string text, int status = 200) => new Reply { Status = status, Body = Encoding.UTF8.GetBytes(text) };
            public static Reply Xml(XElement root) => new Reply { Type = "application/xml", Body = Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting)) };
            public static readonly Reply NotFound = Text("Not found", 404);
        }

        class Session
        {
            public string Name, Creator, Started, ModelId, Experience;
            public int Port;
            public SessionServer Server;
        }

        readonly string _folder;
        readonly string _serverId;
        readonly HttpListener _listener = new HttpListener();
        readonly SynchronizationContext _mainThread = FrameLoop.MainThreadSynchronizationContext;
        readonly Dictionary<string, string> _signedIn = new Dictionary<string, string>();
        readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>(StringComparer.OrdinalIgnoreCase);

        public string Url { get; }

        public WebService(string dataFolder)
        {
            _folder = Path.GetFullPath(dataFolder);
            string idFile = Path.Combine(_folder, "server-id.txt");
            if (!File.Exists(idFile)) File.WriteAllText(idFile, Guid.NewGuid().ToString());
            _serverId = File.ReadAllText(idFile).Trim();
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "Web service" }.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch (Exception) { }
            foreach (var session in _sessions.Values.Where(s => s.Server != null)) session.Server.Stop();
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                Reply reply;
                try { reply = Answer(context.Request); }
                catch (Exception e) { reply = Reply.Text(e.Message, 500); }
                try
                {
                    var response = context.Response;
                    response.StatusCode = reply.Status;
                    response.ContentType = reply.Type;
                    response.Headers["X-Cache-ID"] = _serverId;
                    if (reply.Cookie != null) response.Headers["Set-Cookie"] = reply.Cookie;
                    response.ContentLength64 = reply.Body.Length;
                    response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                    response.Close();
                }
                catch (Exception) { }
            }
        }

        Reply Answer(HttpListenerRequest request)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
            string route = request.HttpMethod + " " + path.ToLowerInvariant();
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            var form = HttpUtility.ParseQueryString(request.ContentType != null && request.ContentType.StartsWith("application/x-www-form-urlencoded") ? Encoding.UTF8.GetString(body.ToArray()) : "");

            if (path.StartsWith("License/", StringComparison.OrdinalIgnoreCase))
                return Reply.Text("This web service issues no licences.", 202);
            var reply = Answer(route, path, query, form, request, body.ToArray());
            // A listing asked for its checksum only (crc_only): the checksum of what it lists.
            return query["crc_only"] != null && reply.Status == 200 ? Checksum(reply) : reply;
        }

        Reply Answer(string route, string path, NameValueCollection query, NameValueCollection form, HttpListenerRequest request, byte[] body)
        {
            switch (route)
            {
                case "POST ":
                    return Reply.Text(_serverId);
                case "GET clientapp/functionality":
                    // The server's functionality as the data folder names it (ClientApp/Functionality), else user licences.
                    if (ReadData("ClientApp/Functionality") is string named) return new Reply { Type = "application/xml", Body = Encoding.UTF8.GetBytes(named) };
                    return Reply.Xml(new XElement("ArrayOfFunctionality", new[] { "UserBasedLicensing", "CreateSession", "JoinSession", "UploadComments", "UseChecklists" }
                        .Select(name => new XElement("Functionality", new XElement("Name", name), new XElement("Desc", name), new XElement("Available", "true"), new XElement("Version")))));
                case "GET clientapp/serversoftware":
                    string version = ReadData("version.txt")?.Trim();
                    return Reply.Xml(new XElement("ArrayOfSoftware", version == null ? null : new[] { "WebApplication", "XRServer" }
                        .Select(name => new XElement("Software", new XElement("Name", name), new XElement("Description", name), new XElement("BuildDate"), new XElement("Version", version)))));
                case "GET clientapp/oidcproviders":
                    return Reply.Xml(new XElement("ArrayOfOidcProvider"));
                case "POST signin":
                    var user = Users().FirstOrDefault(u => string.Equals(u[0], form["Email"], StringComparison.OrdinalIgnoreCase) && u.Length > 1 && u[1] == form["Password"]);
                    if (user == null) return Reply.Text("The e-mail address or the password is not known.", 401);
                    string token = Guid.NewGuid().ToString("N");
                    _signedIn[token] = user[0];
                    return new Reply { Body = Encoding.UTF8.GetBytes("Sign in successful"), Cookie = $"session={token}; path=/" };
                case "GET userdata/myroles":
                    var signedIn = SignedIn(request) is string email ? Users().First(u => u[0] == email) : null;
                    if (signedIn == null) return Reply.Text("Not signed in.", 401);
                    return Reply.Xml(new XElement("ArrayOfRoles", (signedIn.Length > 2 ? signedIn[2].Split(',', StringSplitOptions.RemoveEmptyEntries) : new string[0])
                        .Select(role => new XElement("Role", new XElement("Id", role.Trim()), new XElement("Name", role.Trim())))));
                case "GET models":
                    return Models(query);
                case "GET models/checksum":
                    return Checksum(Models(new NameValueCollection()));
                case "GET userdata/folders":
                    return Reply.Xml(new XElement("ArrayOfFolder", ModelFiles().GroupBy(m => m.folder).Where(g => g.Key != "").Select(g => new XElement("Folder",
                        new XElement("Id", NameId(g.Key)), new XElement("Name", g.Key), new XElement("Description"), new XElement("Type", g.Key == "Common" ? "Common" : "User"),
                        new XElement("ParentId", Guid.Empty), new XElement("ContentCounts", new XElement("Model", g.Count()))))));
                case "POST multiusersessions/start":
                    if (_sessions.TryGetValue(form["name"] ?? "", out var running) && running.Server != null) return Reply.Text("The session is running.", 409);
                    int port = FreePort();
                    SessionServer server = null;
                    _mainThread.Send(_ => server = SessionServer.Launch((ushort)port, form["creator"]), null);
                    if (server == null) return Reply.Text("The session server could not start.", 500);
                    _sessions[form["name"]] = new Session { Name = form["name"], Creator = form["creator"], Started = DateTime.UtcNow.ToString("o"), Port = port, Server = server,
                        ModelId = running?.ModelId, Experience = running?.Experience };
                    return Reply.Text(port.ToString());
                case "POST multiusersessions/stop":
                    if (!_sessions.TryGetValue(form["name"] ?? "", out var stopped) || stopped.Server == null) return Reply.Text("The session is not running.", 404);
                    _mainThread.Send(_ => stopped.Server.Stop(), null);
                    stopped.Server = null;
                    return Reply.Text(stopped.Name);
                case "POST multiusersessions/save":
                    if (!_sessions.TryGetValue(form["SessionName"] ?? "", out var saved)) return Reply.Text("No such session.", 404);
                    saved.ModelId = form["ModelId"];
                    saved.Experience = form["ExperienceName"];
                    return Reply.Text(saved.Name);
                case "GET multiusersessions/getrunning":
                    return SessionList(_sessions.Values.Where(s => s.Server != null));
                case "GET multiusersessions/getprevious":
                    // withcommentsonly: a session that holds comments is listed too (WebService.Comments.cs).
                    return SessionList(_sessions.Values.Where(s => s.ModelId != null).Concat(query["withcommentsonly"] == "true" ? CommentedSessions() : Enumerable.Empty<Session>()));
            }
            // Each area's routes (WebService.<area>.cs) answer first; null where the route is none of theirs.
            var answer = Listings(route, path, query, form, request, body) ?? Experiences(route, path, query, form, request, body)
                ?? Comments(route, path, query, form, request, body) ?? Users(route, path, query, form, request, body);
            if (answer != null) return answer;
            // A model or a library component: its info and its file.
            var model = ModelFiles().Concat(LibraryFiles()).FirstOrDefault(m => string.Equals(path, $"Models/{m.id}/info", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, $"binarymodels/{m.id}", StringComparison.OrdinalIgnoreCase));
            if (request.HttpMethod == "GET" && model.file != null)
                return path.EndsWith("/info", StringComparison.OrdinalIgnoreCase) ? Reply.Xml(new XElement("ArrayOfCADFile", CadFile(model)))
                    : new Reply { Type = "application/octet-stream", Body = File.ReadAllBytes(model.file.FullName) };
            string file = Path.Combine(_folder, path);
            if (request.HttpMethod == "GET" && File.Exists(file))
                return new Reply { Type = "application/octet-stream", Body = File.ReadAllBytes(file) };
            if (route.StartsWith("GET clientapp/") && route.EndsWith("/preferences"))
                return Reply.Xml(new XElement("ArrayOfPreference"));
            return Reply.NotFound;
        }

        /// <summary>The e-mail address of the user signed in by the request's session cookie, or null.</summary>
        string SignedIn(HttpListenerRequest request) => request.Cookies["session"] != null && _signedIn.TryGetValue(request.Cookies["session"].Value, out var email) ? email : null;

        string ReadData(string name) => File.Exists(Path.Combine(_folder, name)) ? File.ReadAllText(Path.Combine(_folder, name)) : null;

        /// <summary>users.txt: a user a line, e-mail, password and roles (comma-separated) split by tabs.</summary>
        IEnumerable<string[]> Users() => (ReadData("users.txt") ?? "").Split('\n').Select(l => l.TrimEnd('\r').Split('\t')).Where(u => u[0] != "");

        static Guid NameId(string name) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));

        /// <summary>The model files: in models/, or in a folder of it (a folder of the listing); the id is made from the path.</summary>
        IEnumerable<(FileInfo file, Guid id, string folder)> ModelFiles()
        {
            var models = new DirectoryInfo(Path.Combine(_folder, "models"));
            if (!models.Exists) return Enumerable.Empty<(FileInfo, Guid, string)>();
            return models.EnumerateFiles("*", SearchOption.AllDirectories).Select(f =>
            {
                string relative = Path.GetRelativePath(models.FullName, f.FullName).Replace('\\', '/');
                return (f, NameId(relative), relative.Contains('/') ? relative.Substring(0, relative.IndexOf('/')) : "");
            });
        }

        XElement CadFile((FileInfo file, Guid id, string folder) model) => new XElement("CADFile",
            new XElement("Id", model.id), new XElement("Name", model.file.Name), new XElement("FileSize", model.file.Length),
            new XElement("ModifiedDate", XmlConvert.ToString(model.file.LastWriteTimeUtc, XmlDateTimeSerializationMode.Utc)),
            new XElement("Folder", model.folder), new XElement("FolderId", model.folder == "" ? Guid.Empty : NameId(model.folder)), ModelAttachments(model));

        /// <summary>
        /// The full listing, or a page of it (ListedPage), of the models and the library's components, less those with
        /// excludeIfProp=:Lib_Component; or of the given files.
        /// </summary>
        Reply Models(NameValueCollection query, IEnumerable<(FileInfo file, Guid id, string folder)> files = null) => ListedPage("ArrayOfCADFile",
            (files ?? ModelFiles().Concat(query["excludeIfProp"] == ":Lib_Component" ? Enumerable.Empty<(FileInfo, Guid, string)>() : LibraryFiles())).Select(CadFile), query);

        static Reply Checksum(Reply listing) => Reply.Text(Convert.ToHexString(MD5.HashData(listing.Body)));

        static Reply SessionList(IEnumerable<Session> sessions) => Reply.Xml(new XElement("ArrayOfSessionData", sessions.Select(s => new XElement("SessionData",
            new XAttribute("name", s.Name), new XAttribute("creator", s.Creator ?? ""), new XAttribute("port", s.Port), new XAttribute("startTime", s.Started),
            new XAttribute("isRunning", (s.Server != null).ToString().ToLowerInvariant()), new XAttribute("savedModelId", s.ModelId ?? ""), new XAttribute("savedExperienceName", s.Experience ?? "")))));

        /// <summary>The fields of a multipart form, by name, and its file (the part with a file name), or none.</summary>
        static (NameValueCollection fields, string name, byte[] data) Form(string contentType, byte[] body)
        {
            var fields = new NameValueCollection();
            string name = null;
            byte[] data = null;
            var boundary = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)");
            if (!boundary.Success) return (fields, null, null);
            // Latin-1 keeps every byte as one character.
            foreach (string part in Encoding.Latin1.GetString(body).Split("--" + boundary.Groups[1].Value))
            {
                int headersEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headersEnd < 0) continue;
                string headers = part.Substring(0, headersEnd);
                byte[] value = Encoding.Latin1.GetBytes(part.Substring(headersEnd + 4, part.Length - headersEnd - 6));
                var file = Regex.Match(headers, "filename=\"?([^\";\r\n]+)");
                var field = Regex.Match(headers, "[; ]name=\"?([^\";\r\n]+)");
                if (file.Success) (name, data) = (file.Groups[1].Value, value);
                else if (field.Success) fields[field.Groups[1].Value] = Encoding.UTF8.GetString(value);
            }
            return (fields, name, data);
        }
    }
}
