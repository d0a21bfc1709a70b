using System.Collections.Generic;
using System.Xml.Serialization;

namespace XR.External
{
    /// <summary>
    /// Base variant of an XML Obect which can serialize XML objects from the URL request of the API
    /// These can be shoved pretty readily into the Naked Objects, and then the ModelListingSelectable listing for the MainPage view model.
    /// </summary>
    public abstract class BaseSelectablesPage
    {
        /// <summary>
        /// Total amount of pages of data. 
        /// </summary>
        [XmlAttribute(AttributeName = "total")]
        public int Total;

        /// <summary>
        /// Get a ModelListingSelectable list of the data, so it can quickly be added to the NakedObjects of the view model.
        /// </summary>
        /// <returns></returns>
        public abstract List<ModelListingSelectable> GetSelectables();
    }
}
