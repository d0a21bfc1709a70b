/*
 * Reads snapshots.xml out of an experience zip and deserializes it into SnapshotData, which
 * callers then read from Snapshots. LoadFromZip reports success only when Snapshots ends up
 * non-null, and otherwise puts a user-facing message in error. The multi-zip entry point always
 * reports failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.External;
using XR.Annotations;
using XR.General;

namespace XR.SnapshotSequence
{
    /**
     * Load experience files with external views of device 
     */
    internal class LoadSnapshotSequenceFile : IExperienceFileLoader
    {
        public SnapshotData Snapshots { get; private set; }

        // SnapshotSequence experiences will never have multiple files
        public bool LoadFromZip(string zipFile, out string error)
        {
            error = string.Empty;
            // Cleared first so that a failed load never leaves the previous sequence visible
            // through Snapshots.
            Snapshots = null;

            try
            {
                if (!File.Exists(zipFile))
                {
                    error = "The experience package file could not be found!";
                    Debug.LogWarning("Failed to find package file " + zipFile);
                }
                else
                {
                    XmlSerializer szrSnapshot = new XmlSerializer(typeof(SnapshotData));

                    using (Stream strSnapshot = ZipUtilities.GetZipFile(zipFile, new string[] {"snapshots.xml"}))
                    {
                        if (strSnapshot != null)
                        {
                            // DTDs are refused and no resolver is set, so the XML cannot pull in
                            // external entities.
                            XmlReaderSettings readerSettings = new XmlReaderSettings
                            {
                                DtdProcessing = DtdProcessing.Prohibit,
                                XmlResolver = null
                            };

                            using (XmlReader reader = XmlReader.Create(strSnapshot, readerSettings))
                            {
                                Snapshots = (SnapshotData) szrSnapshot.Deserialize(reader);
                            }
                        }
                        else
                        {
                            error = "The experience definition data could not be found!";
                            Debug.LogWarning("Failed to find snapshots.xml in " + zipFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                // Any file, zip or XML exception ends here, with the exception message appended
                // after a newline.
                error = "Failed to process the Snapshots data:\n" + ex.Message;
                Snapshots = null;
            }

            return Snapshots != null;
        }

        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = "";
            // Returns false with an empty error for any list, including an empty or null one.
            return false;
        }
    }
}
