using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// The root saved as XML; the attribute names are the stored format, so renaming them breaks
    /// configurations that were already saved.
    /// </summary>
    public class SwapComponentConfiguration
    {
        // Name of the configuration
        [XmlAttribute("ConfigurationName")]
        public string ConfigurationName;
        // List of all the components that have been swapped in this configuration
        [XmlElement("SwappedComponents")]
        public SwappedComponents SwappedComponents;
        // Stores any overriden materials from the alternate models
        [XmlElement("SwappedMaterialConfiguration")]
        public SwapMaterialConfiguration SwappedMaterialConfiguration;
    }

    public class SwappedComponents
    {
        [XmlElement("SwappedComponent")]
        public List<SwappedComponentInstance> SwappedComponentsInstances;
    }

    /// <summary>
    /// Links one original part to its alternative by instance ID plus the Guid of each CAD file.
    /// </summary>
    public class SwappedComponentInstance
    {
        // Original Instance ID of the component in the original CAD file
        [XmlAttribute("OriginalInstanceID")]
        public int OriginalInstanceID;
        // Guid of the source of the original CAD file
        [XmlAttribute("OriginalCADFileGuid")]
        public string OriginalCADFileGuid;
        // Original Instance ID of the component in the alternative CAD file
        [XmlAttribute("AlternativeInstanceID")]
        public int AlternativeInstanceID;
        // Guid of the source of the alternative CAD file
        [XmlAttribute("AlternativeCADFileGuid")]
        public string AlternativeCADFileGuid;
        // Stores any overriden materials from the alternate models
        [XmlElement("AlternativeModelMaterialConfiguration")]
        public SwapMaterialConfiguration SwappedMaterialConfiguration;
        // If this is already loaded as an Alternative Model in the scene, the instance ID to load the alternative as
        [XmlIgnore]
        public int LoadedAsInstanceID = new int();
    }

    public class SwapMaterialConfiguration
    {
        [XmlElement("SwappedMaterial")]
        public List<SwappedMaterial> SwappedMaterials;
    }

    public class SwappedMaterial
    {
        // The name of the Mesh the material is applied to
        [XmlAttribute("PartName")]
        public string PartName;
        // Name of the material as a string
        [XmlAttribute("MaterialString")]
        public string MaterialString;
    }
}
