/*
 * One saved material change: name, colour, metallic and smoothness values, and the locations it
 * was applied to.
 */
using System.Xml.Serialization;
using UnityEngine;

namespace XR.SwapMaterial
{
    public class MaterialChange
    {
        public string Name;

        public Color MaterialColour;
        public float Metallic;
        public float Smoothness;

        [XmlElement("AppliedLocations")]
        public MaterialAppliedLocations materialAppliedLocations;
    }
}
