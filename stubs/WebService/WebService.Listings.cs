// The web service stand-in's guides, scans and documents, panoramas (see WebService.cs): the listings Guides (and its
// paged form), NonProc[?datatype=] and 360Viewer (and its paged form), each item at {area}/{id}, a guide posted to
// Guides and a file posted to NonProc/Upload. An area is a folder of the data folder (guides, nonproc, 360viewer): an
// item is a file named by its id and, beside it, <id>.xml, its listing entry; the id, size and date are the file's.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace StandIns
{
    public sealed partial class WebService
    {
        /// <summary>Each area's listing: its root and item elements, as the program's XmlSerializer classes name them.</summary>
        static readonly Dictionary<string, (string root, string item)> s_Listings = new Dictionary<string, (string, string)>
        {
            ["guides"] = ("ArrayOfGuide", "Guide"),
            ["nonproc"] = ("ArrayOfNonProcFiles", "NonProcFiles"),
            ["360viewer"] = ("ArrayOf360ViewerFiles", "_360ViewerFiles"),
        };

        Reply Listings(string route, string path, NameValueCollection query, NameValueCollection form, HttpListenerRequest request, byte[] body)
        {
            string[] parts = path.ToLowerInvariant().Split('/');
            if (!s_Listings.TryGetValue(parts[0], out var listing)) return null;
            string area = Path.Combine(_folder, parts[0]);

            if (request.HttpMethod == "GET" && parts.Length == 1)
            {
                var entries = ListedItems(area, listing.item).Where(e => query["datatype"] == null || (string)e.Element("Type") == query["datatype"]);
                return ListedPage(listing.root, entries, query);
            }
            if (request.HttpMethod == "GET" && parts.Length == 2 && Guid.TryParse(parts[1], out var id))
                return File.Exists(Path.Combine(area, id.ToString())) ? new Reply { Type = "application/octet-stream", Body = File.ReadAllBytes(Path.Combine(area, id.ToString())) } : Reply.NotFound;

            var (fields, fileName, data) = Form(request.ContentType, body);
            if (fileName != null) Directory.CreateDirectory(area);
            switch (route)
            {
                case "POST guides":
                    // A new guide (Overwrite False) is the posted one's copy under a new id, with its name, folder and layout.
                    if (fileName == null || !Guid.TryParse(fields["Id"], out var guideId)) return Reply.Text("A guide package and its id are required.", 400);
                    string source = Path.Combine(area, guideId + ".xml");
                    var guide = File.Exists(source) ? XElement.Load(source) : new XElement(listing.item);
                    if (fields["Overwrite"] != "True")
                    {
                        guideId = Guid.NewGuid();
                        string folder = ListedItems(area, listing.item).Select(g => (string)g.Element("Folder")).Concat(ModelFiles().Select(m => m.folder))
                            .FirstOrDefault(f => ListedFolderId(f).ToString() == fields["Folder"]);
                        if (folder != null) guide.SetElementValue("Folder", folder);
                        guide.SetElementValue("ProductionLayoutId", fields["Layout"]);
                    }
                    guide.SetElementValue("Name", fields["Name"]);
                    File.WriteAllBytes(Path.Combine(area, guideId.ToString()), data);
                    guide.Save(Path.Combine(area, guideId + ".xml"));
                    return Reply.Text(guideId.ToString());
                case "POST nonproc/upload":
                    // Uploaded to the signed-in user's folder (UploadFolder "Self"), as the type it is sent (DataType).
                    if (fileName == null) return Reply.Text("A file is required.", 400);
                    var fileId = Guid.NewGuid();
                    string user = SignedIn(request);
                    File.WriteAllBytes(Path.Combine(area, fileId.ToString()), data);
                    new XElement(listing.item, new XElement("Name", fileName), new XElement("Type", fields["DataType"]),
                        new XElement("Folder", fields["UploadFolder"] == "Self" && user != null ? user : fields["UploadFolder"])).Save(Path.Combine(area, fileId + ".xml"));
                    return Reply.Text(JsonSerializer.Serialize(new { files = new[] { new { name = fileName, size = data.Length, fileId = fileId.ToString() } } }));
            }
            return null;
        }

        static Guid ListedFolderId(string folder) => string.IsNullOrEmpty(folder) ? Guid.Empty : NameId(folder);

        /// <summary>An area's items: each <id>.xml beside its file, with the file's id, size and date and the folder's id.</summary>
        static IEnumerable<XElement> ListedItems(string area, string item) => !Directory.Exists(area) ? Enumerable.Empty<XElement>() : new DirectoryInfo(area).EnumerateFiles("*.xml")
            .Select(xml => (entry: XElement.Load(xml.FullName), file: new FileInfo(Path.Combine(area, Path.GetFileNameWithoutExtension(xml.Name)))))
            .Where(e => e.file.Exists)
            .Select(e => new XElement(item, new XElement("Id", e.file.Name), new XElement("FileSize", e.file.Length),
                new XElement("ModifiedDate", XmlConvert.ToString(e.file.LastWriteTimeUtc, XmlDateTimeSerializationMode.Utc)),
                new XElement("FolderId", ListedFolderId((string)e.entry.Element("Folder"))),
                e.entry.Elements().Where(x => !new[] { "Id", "FileSize", "ModifiedDate", "FolderId" }.Contains(x.Name.LocalName))));

        /// <summary>
        /// The listing, or a page of it (offset, limit, sort, order, hideCommon, search or filter by Name, folderID) with the
        /// total; the folder is the entries' element of that name (and its id, that name and Id).
        /// </summary>
        static Reply ListedPage(string root, IEnumerable<XElement> entries, NameValueCollection query, string folder = "Folder")
        {
            string name = query["search"] ?? Regex.Match(query["filter"] ?? "", "\"Name\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
            var items = entries.Where(e => !(query["hideCommon"] == "True" && (string)e.Element(folder) == "Common"))
                .Where(e => ((string)e.Element("Name") ?? "").Contains(name, StringComparison.OrdinalIgnoreCase))
                .Where(e => query["folderID"] == null || (string)e.Element(folder + "Id") == query["folderID"]);
            Func<XElement, object> key = query["sort"] switch
            {
                "ModifiedDate" => e => (DateTime)e.Element("ModifiedDate"),
                "FileSize" => e => (long)e.Element("FileSize"),
                _ => e => (string)e.Element("Name") ?? ""
            };
            var sorted = (query["order"] == "desc" ? items.OrderByDescending(key) : items.OrderBy(key)).ToList();
            var page = sorted.Skip(int.TryParse(query["offset"], out int offset) ? offset : 0).Take(int.TryParse(query["limit"], out int limit) ? limit : sorted.Count);
            return Reply.Xml(new XElement(root, new XAttribute("total", sorted.Count), page));
        }
    }
}
