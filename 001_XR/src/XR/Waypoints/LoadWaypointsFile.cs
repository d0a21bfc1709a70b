using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.External;
using XR.General;
using XR.Utility;

namespace XR.Waypoints
{
    /// <summary>
    /// Reads and writes WaypointsDefinition XML stored as "WaypointsDefinition.xml" inside zip
    /// packages.
    /// </summary>
    public class LoadWaypointsFile : IExperienceFileLoader
    {
        /// <summary>
        /// DTDs are ignored and no external resolver is used, so loaded XML cannot pull in external
        /// entities.
        /// </summary>
        private static readonly XmlReaderSettings SafeReaderSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null
        };

        public WaypointsDefinition WaypointsDefinition { get; private set; }
        public List<WaypointsDefinition> WaypointsDefinitions { get; private set; }

        /// <summary>
        /// Loads a waypoint file from a .zip and creates the corresponding Definition files for it (xml in zip file)
        /// </summary>
        /// <param name="zipFile">Expected to be in the form path\\filename.zip</param>
        /// <param name="error">error will contain the description of any errors that occur while loading</param>
        /// <returns>True if the load succeeded</returns>
        public bool LoadFromZip(string zipFile, out string error)
        {
            error = string.Empty;
            WaypointsDefinition = new WaypointsDefinition();

            try
            {
                var serializer = new XmlSerializer(typeof(WaypointsDefinition));
                using (var stream = ZipUtilities.GetZipFile(zipFile, "WaypointsDefinition.xml"))
                using (var reader = XmlReader.Create(stream, SafeReaderSettings))
                {
                    WaypointsDefinition = (WaypointsDefinition)serializer.Deserialize(reader);
                }
            }
            catch (System.Exception exception)
            {
                error = "Failed to process the Waypoints data:\n" + exception.Message;
                WaypointsDefinition = null;
            }

            return WaypointsDefinition != null;
        }

        /// <summary>
        /// Loads a waypoint file from a .zip and creates the corresponding Definition files for it (xml in zip file)
        /// </summary>
        /// <param name="zipFiles">Expected to be in the form path\\filename.zip</param>
        /// <param name="error">error will contain the description of any errors that occur while loading</param>
        /// <returns>True if the load succeeded</returns>
        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = string.Empty;
            WaypointsDefinition = new WaypointsDefinition();
            WaypointsDefinitions = new List<WaypointsDefinition>();

            try
            {
                var serializer = new XmlSerializer(typeof(WaypointsDefinition));
                for (int i = 0; i < zipFiles.Count; i++)
                {
                    using (var stream = ZipUtilities.GetZipFile(zipFiles[i], "WaypointsDefinition.xml"))
                    using (var reader = XmlReader.Create(stream, SafeReaderSettings))
                    {
                        WaypointsDefinitions.Add((WaypointsDefinition)serializer.Deserialize(reader));
                    }
                }
            }
            catch (System.Exception exception)
            {
                error = "Failed to process the Waypoints data:\n" + exception.Message;
                WaypointsDefinitions = null;
            }

            return WaypointsDefinitions != null;
        }

        /// <summary>
        /// Returns an empty string for null input instead of serialising it.
        /// </summary>
        public string GetXMLStringFromDefinition(WaypointsDefinition waypointsDefinition)
        {
            if (waypointsDefinition == null)
            {
                return string.Empty;
            }

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(WaypointsDefinition));
            using (var textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, waypointsDefinition);
                return textWriter.ToString();
            }
        }

        /// <summary>
        /// Returns null on any parse failure and only logs it. Callers must check for null.
        /// </summary>
        public WaypointsDefinition GetDefinitionFromXMLString(string xmlString)
        {
            var waypointsDefinition = new WaypointsDefinition();

            try
            {
                var serializer = new XmlSerializer(typeof(WaypointsDefinition));
                using (StringReader reader = new StringReader(xmlString))
                using (var xmlReader = XmlReader.Create(reader, SafeReaderSettings))
                {
                    waypointsDefinition = (WaypointsDefinition)serializer.Deserialize(xmlReader);
                }
            }
            catch (System.Exception exception)
            {
                Debug.Log($"Failed to process the Waypoints data:\n{exception.Message}");
                waypointsDefinition = null;
            }

            return waypointsDefinition;
        }
    }
}
