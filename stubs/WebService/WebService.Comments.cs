// The web service stand-in's comments and checklists (see WebService.cs). A comment is kept in comments/<id>/: its
// fields (comment.xml, a SessionComment element) and its file. A checklist template is a package in templates/ (its
// id made from its file name); an instance of one, or an ad-hoc checklist, is kept in template-instances/<id>/: its
// fields (instance.xml, a TemplateInstance element with its session) and its files, the latest of them its file.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace StandIns
{
    public sealed partial class WebService
    {
        Reply Comments(string route, string path, NameValueCollection query, NameValueCollection form, HttpListenerRequest request, byte[] body)
        {
            var commentList = Regex.Match(path, "^MultiUserSessions/CommentList/Session/(.+?)(?:/Model/([0-9a-fA-F-]{36}))?$", RegexOptions.IgnoreCase);
            if (request.HttpMethod == "GET" && commentList.Success)
                return CommentList(Comments().Where(c => string.Equals((string)c.Element("SessionName"), commentList.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                    && (!commentList.Groups[2].Success || string.Equals((string)c.Element("ModelId"), commentList.Groups[2].Value, StringComparison.OrdinalIgnoreCase))));
            string id = path.Substring(path.LastIndexOf('/') + 1);
            switch (route.Substring(0, route.LastIndexOf('/') + 1))
            {
                case "GET multiusersessions/commentinfo/":
                    return CommentList(Comments().Where(c => (string)c.Element("Id") == id));
                case "GET multiusersessions/comment/":
                    var file = Directory.Exists(ItemFolder("comments", id)) ? ItemFiles(ItemFolder("comments", id), "comment.xml").FirstOrDefault() : null;
                    return file == null ? Reply.NotFound : new Reply { Type = "application/octet-stream", Body = File.ReadAllBytes(file.FullName) };
                case "PUT multiusersessions/comment/":
                    // The fields sent are changed (the display offset, the text); the rest stays.
                    if (!File.Exists(Path.Combine(ItemFolder("comments", id), "comment.xml"))) return Reply.NotFound;
                    var edited = XElement.Load(Path.Combine(ItemFolder("comments", id), "comment.xml"));
                    var changes = Form(request.ContentType, body).fields;
                    foreach (var (field, element) in CommentFields.Where(f => f.field != "Author" && f.field != "SessionName" && changes[f.field] != null))
                        edited.SetElementValue(element, changes[field]);
                    edited.Save(Path.Combine(ItemFolder("comments", id), "comment.xml"));
                    return Reply.Text(id);
                case "GET multiusersessions/templates/":
                    var template = Templates().FirstOrDefault(t => t.id.ToString() == id.ToLowerInvariant());
                    return template.file == null ? Reply.NotFound : new Reply { Type = "application/octet-stream", Body = File.ReadAllBytes(template.file.FullName) };
                case "POST multiusersessions/newtemplateinstance/":
                    var checkedOut = Templates().FirstOrDefault(t => t.id.ToString() == id.ToLowerInvariant());
                    if (checkedOut.file == null) return Reply.NotFound;
                    return Reply.Text(NewInstance(form["Name"], checkedOut.id.ToString(), form["SessionName"], checkedOut.file.Name, File.ReadAllBytes(checkedOut.file.FullName)));
                case "GET multiusersessions/templateinstances/":
                    var latest = Directory.Exists(ItemFolder("template-instances", id)) ? ItemFiles(ItemFolder("template-instances", id), "instance.xml").FirstOrDefault() : null;
                    return latest == null ? Reply.NotFound : new Reply { Type = "application/octet-stream", Body = File.ReadAllBytes(latest.FullName) };
            }
            switch (route)
            {
                case "POST multiusersessions/comment":
                    var (fields, name, data) = Form(request.ContentType, body);
                    if (fields["Type"] == "Checklist")
                    {
                        // A checklist saved to its instance: the upload is the instance's file from now on.
                        string instance = ItemFolder("template-instances", fields["TemplateInstanceId"] ?? "");
                        if (!File.Exists(Path.Combine(instance, "instance.xml")) || data == null) return Reply.NotFound;
                        File.WriteAllBytes(Path.Combine(instance, Path.GetFileName(name)), data);
                        return Reply.Text(fields["TemplateInstanceId"]);
                    }
                    // A new comment, or (Overwrite, Id) the comment of that id replaced.
                    string commentId = fields["Overwrite"] == "True" && Guid.TryParse(fields["Id"], out var overwritten) ? overwritten.ToString() : Guid.NewGuid().ToString();
                    string folder = ItemFolder("comments", commentId);
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    Directory.CreateDirectory(folder);
                    string email = SignedIn(request) ?? "";
                    new XElement("SessionComment", new XElement("Id", commentId), new XElement("AuthorEmail", email),
                        new XElement("CreatedDate", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
                        CommentFields.Where(f => fields[f.field] != null).Select(f => new XElement(f.element, fields[f.field]))).Save(Path.Combine(folder, "comment.xml"));
                    if (data != null) File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(name)), data);
                    return Reply.Text(commentId);
                case "POST multiusersessions/deletecomments":
                    if (!Directory.Exists(ItemFolder("comments", form["Id"] ?? ""))) return Reply.NotFound;
                    Directory.Delete(ItemFolder("comments", form["Id"]), true);
                    return Reply.Text(form["Id"]);
                case "GET multiusersessions/templates":
                    return Reply.Xml(new XElement("ArrayOfTemplate", Templates().Select(t => new XElement("Template", new XElement("Id", t.id),
                        new XElement("Name", ChecklistField(t.file.FullName, "Name") ?? Path.GetFileNameWithoutExtension(t.file.Name)),
                        new XElement("Description", ChecklistField(t.file.FullName, "Description"))))));
                case "GET multiusersessions/templateinstances":
                    // An instance is named by its checklist (the name its latest file holds).
                    return Reply.Xml(new XElement("ArrayOfTemplateInstance", Instances()
                        .Where(i => string.Equals((string)i.fields.Element("SessionName"), query["SessionName"], StringComparison.OrdinalIgnoreCase))
                        .Select(i => new XElement("TemplateInstance", i.fields.Element("Id"),
                            new XElement("Name", ChecklistField(i.latest.FullName, "Name") ?? (string)i.fields.Element("Name")), i.fields.Element("TemplateId")))));
                case "POST multiusersessions/uploadadhocchecklist":
                    var (adhoc, adhocName, adhocData) = Form(request.ContentType, body);
                    if (adhocData == null) return Reply.Text("No checklist was sent.", 400);
                    return Reply.Text(NewInstance(null, "Adhoc", adhoc["SessionName"] ?? "", adhocName, adhocData));
                case "POST multiusersessions/deletetemplateinstances":
                    if (!Directory.Exists(ItemFolder("template-instances", form["Id"] ?? ""))) return Reply.NotFound;
                    Directory.Delete(ItemFolder("template-instances", form["Id"]), true);
                    return Reply.Text(form["Id"]);
            }
            return null;
        }

        /// <summary>The form fields of a comment upload and the SessionComment elements they are kept as.</summary>
        static readonly (string field, string element)[] CommentFields =
        {
            ("Author", "Author"), ("SessionName", "SessionName"), ("ModelId", "ModelId"), ("CommentType", "Type"), ("CommentText", "Text"),
            ("UserPosition", "UserPosition"), ("UserRotation", "UserRotation"), ("ModelPosition", "ModelPosition"), ("DisplayOffset", "DisplayOffset"),
            ("ComponentInstanceId", "ComponentInstanceId"), ("ExperienceName", "ExperienceName"), ("PlacementType", "PlacementType")
        };

        /// <summary>The folder of an item (a comment, a checklist instance) of that id, or of no item.</summary>
        string ItemFolder(string kind, string id) => Path.Combine(_folder, kind, Guid.TryParse(id, out var guid) ? guid.ToString() : "none");

        /// <summary>An item's files besides its fields file, the latest first.</summary>
        static IEnumerable<FileInfo> ItemFiles(string folder, string fieldsFile) => new DirectoryInfo(folder).EnumerateFiles()
            .Where(f => f.Name != fieldsFile).OrderByDescending(f => f.LastWriteTimeUtc);

        /// <summary>The stored comments, each with the size of its file.</summary>
        IEnumerable<XElement> Comments()
        {
            var comments = new DirectoryInfo(Path.Combine(_folder, "comments"));
            if (!comments.Exists) return Enumerable.Empty<XElement>();
            return comments.EnumerateDirectories().Where(d => File.Exists(Path.Combine(d.FullName, "comment.xml"))).Select(d =>
            {
                var comment = XElement.Load(Path.Combine(d.FullName, "comment.xml"));
                comment.SetElementValue("FileSize", ItemFiles(d.FullName, "comment.xml").FirstOrDefault()?.Length ?? 0);
                return comment;
            }).OrderBy(c => (string)c.Element("CreatedDate"));
        }

        /// <summary>A list of comments as the client reads it: the text HTML-encoded.</summary>
        static Reply CommentList(IEnumerable<XElement> comments) => Reply.Xml(new XElement("ArrayOfSessionComment", comments.Select(c =>
        {
            if (c.Element("Text") != null) c.SetElementValue("Text", WebUtility.HtmlEncode((string)c.Element("Text")));
            return c;
        })));

        /// <summary>The sessions named by the stored comments that are not saved sessions.</summary>
        IEnumerable<Session> CommentedSessions() => Comments().GroupBy(c => (string)c.Element("SessionName") ?? "", StringComparer.OrdinalIgnoreCase)
            .Where(g => !(_sessions.TryGetValue(g.Key, out var saved) && saved.ModelId != null))
            .Select(g => _sessions.TryGetValue(g.Key, out var running) ? running
                : new Session { Name = g.Key, Creator = (string)g.First().Element("Author"), Started = (string)g.First().Element("CreatedDate") });

        /// <summary>The checklist templates: the packages in templates/, the id made from the file name.</summary>
        IEnumerable<(FileInfo file, Guid id)> Templates()
        {
            var templates = new DirectoryInfo(Path.Combine(_folder, "templates"));
            return templates.Exists ? templates.EnumerateFiles().Select(f => (f, NameId("templates/" + f.Name))) : Enumerable.Empty<(FileInfo, Guid)>();
        }

        /// <summary>The checklist instances with their latest file.</summary>
        IEnumerable<(XElement fields, FileInfo latest)> Instances()
        {
            var instances = new DirectoryInfo(Path.Combine(_folder, "template-instances"));
            if (!instances.Exists) return Enumerable.Empty<(XElement, FileInfo)>();
            return instances.EnumerateDirectories().Where(d => File.Exists(Path.Combine(d.FullName, "instance.xml")))
                .Select(d => (XElement.Load(Path.Combine(d.FullName, "instance.xml")), ItemFiles(d.FullName, "instance.xml").FirstOrDefault()))
                .Where(i => i.Item2 != null);
        }

        /// <summary>A new checklist instance of the session holding the file; its id.</summary>
        string NewInstance(string name, string templateId, string sessionName, string fileName, byte[] data)
        {
            string id = Guid.NewGuid().ToString();
            string folder = Directory.CreateDirectory(ItemFolder("template-instances", id)).FullName;
            File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(fileName)), data);
            new XElement("TemplateInstance", new XElement("Id", id), new XElement("Name", name), new XElement("TemplateId", templateId),
                new XElement("SessionName", sessionName)).Save(Path.Combine(folder, "instance.xml"));
            return id;
        }

        /// <summary>A field of the Checklist.xml that a checklist package holds, or null.</summary>
        static string ChecklistField(string package, string field)
        {
            try
            {
                using var zip = ZipFile.OpenRead(package);
                var entry = zip.GetEntry("Checklist.xml");
                return entry == null ? null : (string)XElement.Load(entry.Open()).Element(field);
            }
            catch (InvalidDataException) { return null; }
        }
    }
}
