/*
 * XML binding for a guide listing page: each Guide element under ArrayOfGuide becomes a Guide, and
 * GetSelectables returns them cast to ModelListingSelectable.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using XR.ModelSelect;

namespace XR.External
{
    [XmlRoot("ArrayOfGuide")]
    public class ListingPageGuides : BaseSelectablesPage
    {
        [XmlElement("Guide")]
        public List<Guide> Guides;

        public override List<ModelListingSelectable> GetSelectables()
        {
            return Guides.ConvertAll(x => (ModelListingSelectable) x);
        }
    }
}
