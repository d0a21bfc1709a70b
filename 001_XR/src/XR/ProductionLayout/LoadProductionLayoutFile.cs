/*
 * Loads an experience package from a zip file into three properties: the layout, path analysis
 * definitions and tool lines, each deserialized with XmlSerializer from its own entry. LoadFromZip
 * clears all three first, then fills whichever entries are found; only the layout decides success.
 * Each missing part overwrites the error string in turn, so it reports the last problem met, and
 * it can be set even when the call returns true. Callers read the properties after a call returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using MeshLineRenderer;
using Solrelia.PathAnalysis;
using UnityEngine;
using XR.External;
using XR.General;
using XR.Utility;

namespace XR.ProductionLayout
{
    public class LoadProductionLayoutFile : IExperienceFileLoader
    {
        public Layout ProductionLayout { get; private set; }
        public List<PathAnalysisDefinition> PathAnalysisDefinitions { get; private set; }
        public ToolLines ToolMeshLines { get; private set; }

        /// <summary>
        /// Process the zip file and load its data to memory, storing in this class
        /// </summary>
        public bool LoadFromZip(string zipFile, out string error)
        {
            // All loaded parts are reset here, so a package without tool lines reports none.
            error = string.Empty;
            ProductionLayout = null;
            PathAnalysisDefinitions = null;
            ToolMeshLines = null;

            try
            {
                if(!File.Exists(zipFile))
                {
                    error = "The experience package file could not be found!";
                    Debug.LogWarning("Failed to find package file " + zipFile);
                }
                else
                {
                    //Production Layout Definition BEGIN
                    XmlSerializer productionLayoutSerializer = new XmlSerializer(typeof(Layout));
                    string layoutFilename = ProductionLayoutManager.XML_FILENAME_FACTORY_LAYOUT;
                    // Both the factory layout and design review names are passed, so a package
                    // using either entry name can supply the layout.
                    using(Stream mems = ZipUtilities.GetZipFile(zipFile, new[] {layoutFilename, ProductionLayoutManager.XML_FILENAME_DESIGN_REVIEW}))
                    {
                        if(mems != null)
                        {
                            ProductionLayout = (Layout)productionLayoutSerializer.Deserialize(mems);
                        }
                        else
                        {
                            error = "The experience definition data could not be found!";
                            Debug.LogError($"Failed to find or process layout in {zipFile}");
                        }
                    }

                    //Production Layout Definition END

                    //Path Analysis Definition BEGIN
                    XmlSerializer pathAnalysisSerializer = new XmlSerializer(typeof(PathAnalysisDefinition[]));
                    string pathAnalysisFilename = PathAnalysisManager.XML_FILENAME;
                    using(Stream mems = ZipUtilities.GetZipFile(zipFile, new[] {pathAnalysisFilename}))
                    {
                        if(mems != null)
                        {
                            PathAnalysisDefinition[] definitionsArray = (PathAnalysisDefinition[])pathAnalysisSerializer.Deserialize(mems);
                            PathAnalysisDefinitions = new List<PathAnalysisDefinition>(definitionsArray);
                        }
                        else
                        {
                            // A missing path analysis entry only sets the message; a layout loaded
                            // above still counts as success.
                            error = "The path analysis definition data could not be found!";
                        }
                    }

                    //Path Analysis Definition END
                    
                    //Tool Lines BEGIN
                    XmlSerializer toolLinesSerializer = new XmlSerializer(typeof(ToolLines));
                    string toolLinesFilename = DrawMeshLineManager.XML_FILENAME;
                    using(Stream mems = ZipUtilities.GetZipFile(zipFile, new[] {toolLinesFilename}))
                    {
                        if(mems != null)
                        {
                            ToolMeshLines = (ToolLines)toolLinesSerializer.Deserialize(mems);
                        }
                        else
                        {
                            error = "The tool lines data could not be found!";
                        }
                    }

                    //Tool Lines END
                }
            }
            catch(Exception ex)
            {
                // Any exception while reading or deserializing nulls the layout, so the call
                // returns false even if the layout was read before a later part failed.
                Debug.LogError($"Exception processing zip file: {zipFile}\n{ex.AllMessages()}");
                
                error = "Failed to process the Layout data:\n" + ex.Message;
                ProductionLayout = null; // Mark as bad
            }

            // Example: a package with a layout but no path analysis or tool lines returns true,
            // with error holding the tool lines message and the other two properties null.
            return (ProductionLayout != null);
        }

        public bool LoadFromZips(List<String> zipFiles, out string error)
        {
            error = string.Empty;
            return false;
        }
    }
}
