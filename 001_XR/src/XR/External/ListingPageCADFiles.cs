/*
 * XML page of CAD files that the listing turns into selectables.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace XR.External
{
    /// <summary>
    /// Page of models XML Object for serialization
    /// </summary>
    [XmlRoot("ArrayOfCADFile")]
    public class ListingPageCADFiles : BaseSelectablesPage
    {
        [XmlElement("CADFile")]
        public List<CADFile> CADFiles;

        public override List<ModelListingSelectable> GetSelectables()
        {
            // The cast compiles only because CADFile converts to ModelListingSelectable, and the
            // order of the XML elements is kept.
            return CADFiles.ConvertAll(x => (ModelListingSelectable)x);
        }
    }
}
