/*
 * Root CustomMaterials element of the saved material store, holding repeated Material elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace XR.SwapMaterial
{
    [XmlRoot("CustomMaterials")]
    public class CustomMaterialDefinition
    {
        [XmlElement("Material")]
        public List<CustomMaterial> Materials;
    }
}
