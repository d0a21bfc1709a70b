/*
 * XML root "layout" that adds a teleport branch and a CintooComponent element to the base layout
 * data.
 */
using System;
using System.Xml.Serialization;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.XR.CoreUtils;
using Object = UnityEngine.Object;

namespace XR.ProductionLayout
{
    [XmlRootAttribute("layout")]
    public class Layout : BaseLayout
    {
        // branches
        public LayoutTeleport teleport;
        [XmlElement("CintooComponent")]
        public LayoutCintooComponent CintooComponent;
    }
}
