// The web service stand-in's experiences, outputs and the layout library (see WebService.cs).
// A model's experiences are the files experiences/<model id>/<type>/<name>.exp and its outputs the files
// outputs/<model id>/<type>/<name>; the layout library's components are the model files library/<category>/<name>.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace StandIns
{
    public sealed partial class WebService
    {
        Reply Experiences(string route, string path, NameValueCollection query, NameValueCollection form, HttpListenerRequest request, byte[] body)
        {
            string[] parts = path.Split('/');
            switch (route)
            {
                case "POST experiences":
                    // The experience replaces the model's one of that type and name (an id follows the path).
                    var (fields, _, data) = Form(request.ContentType, body);
                    if (data == null || !Guid.TryParse(fields["Models"], out var modelId) || string.IsNullOrEmpty(fields["Name"])
                        || string.IsNullOrEmpty(fields["Type"]))
                        return Reply.Text("An experience needs its model, type, name and file.", 400);
                    var type = Directory.CreateDirectory(Path.Combine(_folder, "experiences", modelId.ToString(), Path.GetFileName(fields["Type"])));
                    var stored = new FileInfo(Path.Combine(type.FullName, Path.GetFileName(fields["Name"]) + ".exp"));
                    File.WriteAllBytes(stored.FullName, data);
                    var saved = Attached("experiences", modelId.ToString()).First(e => e.file.FullName == stored.FullName);
                    return Reply.Text(JsonSerializer.Serialize(new { experienceName = fields["Name"], files = new[] { new { id = saved.id.ToString(), name = stored.Name, size = data.Length.ToString() } } }));
                case "DELETE experiences":
                    string id = Form(request.ContentType, body).fields["Id"];
                    var deleted = Attached("experiences").FirstOrDefault(e => e.id.ToString() == id);
                    if (deleted.file == null) return Reply.Text("No such experience.", 404);
                    deleted.file.Delete();
                    return Reply.Text(deleted.id.ToString());
                case "GET experiences":
                    return ExperiencePage(query);
                case "GET librarycomponents/categories":
                    return Reply.Xml(new XElement("ArrayOfLibraryComponentCategory", LibraryFiles().GroupBy(c => c.folder).Select(g => new XElement("LibraryComponentCategory",
                        new XElement("Name", g.Key), new XElement("ContentCounts", new XElement("Model", g.Count()))))));
            }
            if (request.HttpMethod != "GET") return null;
            if (parts[0].Equals("Experiences", StringComparison.OrdinalIgnoreCase) && parts.Length <= 3)
            {
                // Experiences/{id}, or Experiences/{model id}/{file name}.
                var experience = Attached("experiences", parts.Length == 3 ? parts[1].ToLowerInvariant() : "*")
                    .FirstOrDefault(e => parts.Length == 3 ? e.file.Name == parts[2] : e.id.ToString() == parts[1].ToLowerInvariant());
                return experience.file == null ? Reply.NotFound : new Reply { Type = "application/octet-stream", Body = File.ReadAllBytes(experience.file.FullName) };
            }
            if (parts[0].Equals("Output", StringComparison.OrdinalIgnoreCase) && parts.Length == 2)
            {
                var output = Attached("outputs").FirstOrDefault(o => o.id.ToString() == parts[1].ToLowerInvariant());
                return output.file == null ? Reply.NotFound : new Reply { Type = "application/octet-stream", Body = File.ReadAllBytes(output.file.FullName) };
            }
            if (parts.Length == 4 && route.StartsWith("GET librarycomponents/categories/") && parts[3].Equals("Models", StringComparison.OrdinalIgnoreCase))
            {
                // The category's name is form-encoded in the path; the page is of that category (not of a folder).
                string category = WebUtility.UrlDecode(request.Url.AbsolutePath.Trim('/').Split('/')[2]);
                var page = new NameValueCollection(query);
                page.Remove("folderID");
                return Models(page, LibraryFiles().Where(c => c.folder == category));
            }
            return null;
        }

        /// <summary>The files of a kind (experiences, outputs) attached to a model (or to any): the id is made from the path.</summary>
        IEnumerable<(FileInfo file, Guid id, string model, string type)> Attached(string kind, string model = "*")
        {
            var root = new DirectoryInfo(Path.Combine(_folder, kind));
            if (!root.Exists) return Enumerable.Empty<(FileInfo, Guid, string, string)>();
            return root.EnumerateDirectories(model).SelectMany(m => m.EnumerateDirectories().SelectMany(t => t.EnumerateFiles()
                .Select(f => (f, NameId($"{kind}/{m.Name}/{t.Name}/{f.Name}"), m.Name, t.Name))));
        }

        /// <summary>The layout library's components: library/&lt;category&gt;/&lt;file&gt;; the id is made from the path.</summary>
        IEnumerable<(FileInfo file, Guid id, string folder)> LibraryFiles()
        {
            var library = new DirectoryInfo(Path.Combine(_folder, "library"));
            if (!library.Exists) return Enumerable.Empty<(FileInfo, Guid, string)>();
            return library.EnumerateDirectories().SelectMany(c => c.EnumerateFiles().Select(f => (f, NameId($"library/{c.Name}/{f.Name}"), c.Name)));
        }

        /// <summary>What a model's listing entry holds beside its file: its experiences, its outputs, a component's category.</summary>
        IEnumerable<XElement> ModelAttachments((FileInfo file, Guid id, string folder) model)
        {
            var experiences = Attached("experiences", model.id.ToString()).ToList();
            if (experiences.Count > 0)
                yield return new XElement("ArrayOfExperience", experiences.Select(e => new XElement("Experience", new XAttribute("Id", e.id),
                    new XAttribute("Name", Path.GetFileNameWithoutExtension(e.file.Name)), new XAttribute("FileSize", e.file.Length), new XAttribute("ModifiedDate", Date(e.file)),
                    new XAttribute("Type", e.type), new XAttribute("File", e.file.Name))));
            var outputs = Attached("outputs", model.id.ToString()).ToList();
            if (outputs.Count > 0)
                yield return new XElement("ArrayOfOutput", outputs.Select(o => new XElement("Outputs", new XAttribute("Id", o.id), new XAttribute("Name", o.file.Name),
                    new XAttribute("Size", o.file.Length), new XAttribute("ModifiedDate", Date(o.file)), new XAttribute("Type", o.type))));
            if (model.file.DirectoryName == Path.Combine(_folder, "library", model.folder))
                yield return new XElement("ArrayOfRendererRecommendation", new XElement("RendererRecommendation", new XAttribute("Name", ":Lib_Component"), new XAttribute("Value", model.folder)));
        }

        static string Date(FileInfo file) => XmlConvert.ToString(file.LastWriteTimeUtc, XmlDateTimeSerializationMode.Utc);

        /// <summary>The experiences of every model, or a page of them (ListedPage, by the model's folder).</summary>
        Reply ExperiencePage(NameValueCollection query) => ListedPage("ArrayOfExperience", ModelFiles().SelectMany(m => Attached("experiences", m.id.ToString()).Select(e =>
            new XElement("Experience", new XElement("Id", e.id), new XElement("Name", Path.GetFileNameWithoutExtension(e.file.Name)), new XElement("FileSize", e.file.Length),
                new XElement("ModifiedDate", Date(e.file)), new XElement("Type", e.type), new XElement("File", e.file.Name),
                new XElement("ModelId", m.id), new XElement("ModelName", m.file.Name), new XElement("ModelFolder", m.folder),
                new XElement("ModelFolderId", m.folder == "" ? Guid.Empty : NameId(m.folder))))), query, "ModelFolder");
    }
}
