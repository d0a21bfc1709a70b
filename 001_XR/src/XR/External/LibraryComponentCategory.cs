using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace XR.External
{
    public class LibraryComponentCategory
    {
        /// <summary>
        /// Name of the library/category
        /// </summary>
        [XmlElement(ElementName = "Name")]
        public string Name { get; set; }

        /// <summary>
        /// Details about any contents available in the library
        /// </summary>
        [XmlElement(ElementName = "ContentCounts")]
        public ProjectFolderContentCounts ContentCounts { get; set; }

        /// <summary>
        /// Turns a library category into a folder of type "Library" so it can be listed with
        /// project folders; the content counts are shared, not copied.
        /// </summary>
        public ProjectFolder ToProjectFolder()
        {

            return new ProjectFolder()
            {
                Name = this.Name,
                Type = "Library",
                ContentCounts = this.ContentCounts
            };
        }
    }

    /// <summary>
    /// Page of library component categories.
    /// </summary>
    [XmlRoot(ElementName = "ArrayOfLibraryComponentCategory")]
    public class LibraryComponentCategoryPage
    {
        /// <summary>
        /// Library/category data
        /// </summary>
        [XmlElement(ElementName = "LibraryComponentCategory")]
        public System.Collections.Generic.List<LibraryComponentCategory> LibraryComponentCategories;
    }
}
