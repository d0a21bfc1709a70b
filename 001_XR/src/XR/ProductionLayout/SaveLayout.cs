/*
 * Builds an experience package as zip bytes in memory, the counterpart of
 * LoadProductionLayoutFile. The layout is always serialized as indented UTF-8 XML without
 * namespace declarations; path analysis and tool lines are written only when passed in. Each part
 * goes to its own memory stream, which is rewound and added to an Ionic.Zip archive under the same
 * filename constants the loader reads. The archive is then saved to a further stream whose bytes
 * are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Ionic.Zip;
using MeshLineRenderer;
using Solrelia.PathAnalysis;

namespace XR.ProductionLayout
{
    public class SaveLayout
    {
        public byte[] SaveToZipBytes(Layout layoutData, List<PathAnalysisDefinition> pathAnalysisData = null, ToolLines lineData = null)
        {
            byte[] resultData = null;

            string productionLayoutFilename = ProductionLayoutManager.XML_FILENAME_FACTORY_LAYOUT;
            string pathAnalysisFilename = PathAnalysisManager.XML_FILENAME;
            string toolLinesFilename = DrawMeshLineManager.XML_FILENAME;

            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();

            //remove namespace declaration to make Xml simpler
            ns.Add("", "");

            // The streams are nested so they stay open until zipfile.Save, since DotNetZip reads
            // entry streams when saving rather than when AddEntry is called.
            using(MemoryStream productionLayoutStream = new MemoryStream())
            {
                using(MemoryStream memoryStreamPA = new MemoryStream())
                {
                    using(MemoryStream memoryStreamTL = new MemoryStream())
                    {
                        XmlWriterSettings writerSettings = new XmlWriterSettings
                        {
                            Encoding = Encoding.UTF8,
                            Indent = true
                        };

                        //Production Layout BEGIN
                        //serialize InternalLayout to stream
                        using(XmlWriter writer = XmlWriter.Create(productionLayoutStream, writerSettings))
                        {
                            XmlSerializer serializerPL = new XmlSerializer(typeof(Layout));
                            serializerPL.Serialize(writer, layoutData, ns);
                        }
                        // The writer is disposed first so its output is flushed; rewinding then
                        // lets the zip read the XML from the start, and an unrewound stream would
                        // add an empty entry.
                        productionLayoutStream.Position = 0;

                        //Production Layout END

                        //Path Analysis BEGIN
                        if(pathAnalysisData != null)
                        {
                            using(XmlWriter writer = XmlWriter.Create(memoryStreamPA, writerSettings))
                            {
                                // A List serializes under the same root element as an array of its
                                // element type, which is how LoadProductionLayoutFile reads it
                                // back as PathAnalysisDefinition[].
                                XmlSerializer serializerPA = new XmlSerializer(pathAnalysisData.GetType());
                                serializerPA.Serialize(writer, pathAnalysisData, ns);
                            }
                            memoryStreamPA.Position = 0;
                        }

                        //Path Analysis END

                        //Tool Lines BEGIN
                        if(lineData != null)
                        {
                            using(XmlWriter writer = XmlWriter.Create(memoryStreamTL, writerSettings))
                            {
                                XmlSerializer serializerTL = new XmlSerializer(lineData.GetType());
                                serializerTL.Serialize(writer, lineData, ns);
                            }
                            memoryStreamTL.Position = 0;
                        }

                        //Tool Lines END

                        //Create Zip
                        using(MemoryStream result = new MemoryStream())
                        {
                            using(ZipFile zipfile = new ZipFile())
                            {
                                // add this stream to the archive as a ZipEntry
                                ZipEntry productionLayoutEntry = zipfile.AddEntry(productionLayoutFilename, productionLayoutStream);
                                // Entries are stamped with the local time of saving.
                                productionLayoutEntry.ModifiedTime = DateTime.Now;

                                // A part that was not passed leaves no entry at all, which the
                                // loader reports as not found while still accepting the layout.
                                if(pathAnalysisData != null)
                                {
                                    ZipEntry pathAnalysisEntry = zipfile.AddEntry(pathAnalysisFilename, memoryStreamPA);
                                    pathAnalysisEntry.ModifiedTime = DateTime.Now;
                                }

                                if(lineData != null)
                                {
                                    ZipEntry toolLinesEntry = zipfile.AddEntry(toolLinesFilename, memoryStreamTL);
                                    toolLinesEntry.ModifiedTime = DateTime.Now;
                                }

                                zipfile.Save(result);
                            }

                            // ToArray copies only the written bytes, so the array matches the
                            // archive length.
                            resultData = result.ToArray();
                        }
                    }
                }
            }

            return resultData;
        }
    }
}
