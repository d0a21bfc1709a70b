// The web service stand-in's users, avatars, anchors and user connections (see WebService.cs).
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace StandIns
{
    public sealed partial class WebService
    {
        Reply Users(string route, string path, NameValueCollection query, NameValueCollection form, HttpListenerRequest request, byte[] body)
        {
            switch (route)
            {
                case "GET userdata/userprofiles":
                    return Reply.Xml(new XElement("ArrayOfUserProfile", Users().Select(u => new XElement("UserProfile", new XElement("Id", NameId(u[0])), new XElement("Email", u[0])))));
                case "GET multiusersessions/avatar":
                    // The avatar's settings and colour: the users file's fourth and fifth fields, where given.
                    var user = Users().FirstOrDefault(u => string.Equals(u[0], query["email"], StringComparison.OrdinalIgnoreCase));
                    return user == null ? Reply.NotFound : Reply.Xml(new XElement("AvatarInfo",
                        new XElement("Avatar", user.ElementAtOrDefault(3) ?? ""), new XElement("Colour", user.ElementAtOrDefault(4) ?? "")));
                case "POST multiusersessions/userconnection":
                    return Reply.Text(form["SessionName"] ?? "");
            }
            if (!route.StartsWith("GET multiusersessions/anchor/") && !route.StartsWith("POST multiusersessions/anchor/")) return null;
            // A world anchor: anchors/<name>.
            string anchor = Path.Combine(_folder, "anchors", Path.GetFileName(path));
            if (request.HttpMethod == "GET")
                return File.Exists(anchor) ? new Reply { Type = "application/octet-stream", Body = File.ReadAllBytes(anchor) } : Reply.NotFound;
            var (_, name, data) = Form(request.ContentType, body);
            if (name == null) return Reply.Text("No anchor was sent.", 400);
            Directory.CreateDirectory(Path.GetDirectoryName(anchor));
            File.WriteAllBytes(anchor, data);
            return Reply.Text(Path.GetFileName(path));
        }
    }
}
