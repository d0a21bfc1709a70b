using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System;
using Ionic.Zip;
using XR.External;
using XR.General;

namespace SELVOTIA
{
    /// <summary>
    /// Loads the data for the PMI file.
    /// It can be loaded from a single .zip file or from a list of .zip files.
    /// </summary>
    public class LoadPMIFile : IExperienceFileLoader
    {
        public PMIDefinition PMIDefinition { get; private set; }
        public List<PMIDefinition> PMIDefinitions { get; private set; }
        /// <summary>
        /// Load the file from the specified .zip file.
        /// Returns false if an error occurs (with the error message)
        /// </summary>
        public bool LoadFromZip(string zipFile, out string error)
        {
            // On failure PMIDefinition is null and error holds the exception message; on success
            // error stays empty.
            error = string.Empty;

            PMIDefinition = new PMIDefinition();

            //Create the xml serializer which we can use to deserialize the PMI data
            try
            {
                var serializer = new XmlSerializer(typeof(PMIDefinition));
                using (Stream entryStream = ZipUtilities.GetZipFile(zipFile, "pmi.xml"))
                {
                    // Any zip, entry or XML failure lands in the catch below, so the result is
                    // either a full definition or null.
                    PMIDefinition = (PMIDefinition)serializer.Deserialize(entryStream);
                }
            }
            catch (Exception ex)
            {
                error = "Failed to process the animation data:\n" + ex.Message;
                PMIDefinition = null;
            }

            //Check the definition constructed successfully
            return PMIDefinition != null;
        }

        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = string.Empty;

            // PMIDefinition is only a success flag here; the loaded data goes to PMIDefinitions,
            // one entry per zip in input order.
            PMIDefinition = new PMIDefinition();
            PMIDefinitions = new List<PMIDefinition>();

            //Create the xml serializer which we can use to deserialize the PMI data
            try
            {
                var serializer = new XmlSerializer(typeof(PMIDefinition));
                // The first failing zip stops the loop, and the earlier definitions stay in
                // PMIDefinitions even though false is returned.
                for (int i = 0; i < zipFiles.Count; ++i)
                {
                    using (Stream entryStream = ZipUtilities.GetZipFile(zipFiles[i], "pmi.xml"))
                    {
                        PMIDefinitions.Add((PMIDefinition)serializer.Deserialize(entryStream));
                    }
                }
                
            }
            catch (Exception ex)
            {
                error = "Failed to process the animation data:\n" + ex.Message;
                // Returning false depends on this null, because PMIDefinitions is never cleared on
                // failure.
                PMIDefinition = null;
            }

            //Check the definitions constructed successfully
            return PMIDefinition != null;
        }

    }
}
