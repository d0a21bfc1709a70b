using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using XR.External;
using XR.General;

namespace Solrelia.Checklists
{
    /// <summary>
    /// Loads a checklist from Checklist.xml inside its .exp zip: Checklist.exp for a template,
    /// ChecklistInstance.exp for a saved instance. A template carries no results, so its steps are
    /// loaded with status, comments and attached comments cleared.
    /// </summary>
    public class LoadChecklistFile : IExperienceFileLoader
    {
        private const string CHECKLIST_ENTRY_NAME = "Checklist.xml";

        /// <summary>
        /// True when the zip is a saved instance, whose step results are kept.
        /// </summary>
        public bool IsInstanceLoad { get; set; }

        public Checklist ChecklistDefinition { get; private set; }

        /// <summary>
        /// Returns false with the error text when the zip, its entry or the XML cannot be read.
        /// </summary>
        public bool LoadFromZip(string zipFile, out string error)
        {
            error = string.Empty;
            ChecklistDefinition = null;

            try
            {
                var serializer = new XmlSerializer(typeof(Checklist));
                using (Stream entryStream = ZipUtilities.GetZipFile(zipFile, CHECKLIST_ENTRY_NAME))
                {
                    if (entryStream == null)
                    {
                        error = "The checklist file holds no " + CHECKLIST_ENTRY_NAME;
                        return false;
                    }

                    ChecklistDefinition = (Checklist)serializer.Deserialize(entryStream);
                }
            }
            catch (Exception ex)
            {
                error = "Failed to process the checklist data:\n" + ex.Message;
                ChecklistDefinition = null;
            }

            if (ChecklistDefinition != null && !IsInstanceLoad)
            {
                foreach (ChecklistStep step in ChecklistDefinition.Steps)
                {
                    step.ClearResults();
                }
            }

            return ChecklistDefinition != null;
        }

        /// <summary>
        /// A checklist is one file, so only the first zip of the list is read.
        /// </summary>
        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            if (zipFiles == null || zipFiles.Count == 0)
            {
                error = "No checklist file was given";
                ChecklistDefinition = null;
                return false;
            }

            return LoadFromZip(zipFiles[0], out error);
        }
    }
}
