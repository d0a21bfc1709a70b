/*
 * XML page of paged experiences, each turned into a full experience selectable for the listing.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace XR.External
{
    /// <summary>
    /// Page of models XML Object for serialization
    /// </summary>
    [XmlRoot("ArrayOfExperience")]
    public class ListingPageExperiences : BaseSelectablesPage
    {
        [XmlElement("Experience")]
        public List<ExperiencePagedVariant> Experiences;

        public override List<ModelListingSelectable> GetSelectables()
        {
            List<ModelListingSelectable> convertedExperiences = new List<ModelListingSelectable>();
            // One converted entry is added per element, in XML order, so the result has as many
            // entries as Experiences.
            foreach (var crp in Experiences)
            {
                convertedExperiences.Add(crp.ConvertToNormalExperience());
            }
            return convertedExperiences;
        }
    }
}
