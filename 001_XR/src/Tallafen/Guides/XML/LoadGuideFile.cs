using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using XR.External;
using XR.General;

namespace Tallafen.Guides.XML
{
    /// <summary>
    /// Loads the guide from its package (a zip holding guide.xml), as the other experience loaders
    /// do. GuideXML is null after a failed load.
    /// </summary>
    public class LoadGuideFile : IExperienceFileLoader
    {
        public const string XML_FILENAME = "guide.xml";

        public GuideXML GuideXML { get; private set; }

        public bool LoadFromZip(string zipFile, out string error)
        {
            error = string.Empty;
            GuideXML = null;

            try
            {
                var serializer = new XmlSerializer(typeof(GuideXML));
                using (Stream entryStream = ZipUtilities.GetZipFile(zipFile, XML_FILENAME))
                {
                    if (entryStream == null)
                    {
                        error = "The guide package could not be read or holds no " + XML_FILENAME + ".";
                        return false;
                    }
                    GuideXML = (GuideXML)serializer.Deserialize(entryStream);
                }
            }
            catch (Exception ex)
            {
                error = "Failed to process the guide data:\n" + ex.Message;
                GuideXML = null;
            }

            return GuideXML != null;
        }

        /// <summary>
        /// A guide is one package; several packages load the first one that reads.
        /// </summary>
        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = "No guide package was given.";
            foreach (var zipFile in zipFiles)
            {
                if (LoadFromZip(zipFile, out error))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
