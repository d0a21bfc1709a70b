/*
 * Reads material configurations from zip archives by deserializing the materialconfiguration.xml
 * entry in each, the entry name the save side writes. LoadFromZip fills MaterialConfiguration from
 * one archive; LoadFromZips fills MaterialConfigurations in input order and leaves
 * MaterialConfiguration set to the last one read. Any exception becomes an error message and a
 * false result with MaterialConfiguration null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using XR.External;
using XR.General;

namespace XR.SwapMaterial
{
    public class LoadMaterialConfigurationFile : IExperienceFileLoader
    {
        public MaterialConfigurationDefinition MaterialConfiguration { get; private set; }
        public List<MaterialConfigurationDefinition> MaterialConfigurations { get; private set; }
        public bool LoadFromZip(string zipFile, out string error)
        {
            error = string.Empty;

            // Replaced on success and set to null on failure, so the return value reflects the
            // outcome.
            MaterialConfiguration = new MaterialConfigurationDefinition();

            // process the xml data from the zip file ...
            try
            {
                XmlSerializer XS = new XmlSerializer(typeof(MaterialConfigurationDefinition));
                using (Stream XmlStream = ZipUtilities.GetZipFile(zipFile, new string[] { "materialconfiguration.xml" }))
                {
                    MaterialConfiguration = (MaterialConfigurationDefinition)XS.Deserialize(XmlStream);
                }
            }
            catch (Exception ex)
            {
                error = "Failed to process the animation data:\n" + ex.Message;
                MaterialConfiguration = null;
            }

            return MaterialConfiguration != null;

        }

        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = string.Empty;

            // Pre-set to a non-null object, so an empty zipFiles list still returns true with an
            // empty MaterialConfigurations.
            MaterialConfiguration = new MaterialConfigurationDefinition();
            MaterialConfigurations = new List<MaterialConfigurationDefinition>();

            // process the xml data from the zip files ...
            try
            {
                XmlSerializer XS = new XmlSerializer(typeof(MaterialConfigurationDefinition));
                for (int i = 0; i < zipFiles.Count; i++)
                {
                    using (Stream XmlStream = ZipUtilities.GetZipFile(zipFiles[i], new string[] { "materialconfiguration.xml" }))
                    {
                        MaterialConfiguration = (MaterialConfigurationDefinition)XS.Deserialize(XmlStream);
                        MaterialConfigurations.Add(MaterialConfiguration);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop; definitions read before it stay in
                // MaterialConfigurations, but the method returns false.
                error = "Failed to process the animation data:\n" + ex.Message;
                MaterialConfiguration = null;
            }

            return MaterialConfiguration != null;
        }
    }
}
