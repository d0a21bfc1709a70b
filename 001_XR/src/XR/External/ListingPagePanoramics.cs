/*
 * XML binding for a panoramic listing page: each _360ViewerFiles element under
 * ArrayOf360ViewerFiles becomes a PanoramicFile, and GetSelectables returns them cast to
 * ModelListingSelectable.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using XR.ModelSelect;

namespace XR.External
{
    [XmlRoot("ArrayOf360ViewerFiles")]
    public class ListingPagePanoramics : BaseSelectablesPage
    {
        [XmlElement("_360ViewerFiles")]
        public List<PanoramicFile> Panoramics;

        public override List<ModelListingSelectable> GetSelectables()
        {
            return Panoramics.ConvertAll(x => (ModelListingSelectable) x);
        }
    }
}
