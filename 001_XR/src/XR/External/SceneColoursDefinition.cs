using System.Xml.Serialization;
using UnityEngine;

namespace XR.External
{
    /// <summary>
    /// A colour scheme for the grid room around the model: the colour of the floor and walls and the
    /// colour of the grid lines drawn on them. Custom schemes are kept in the file cache as XML.
    /// </summary>
    [System.Serializable]
    public class SceneColoursDefinition
    {
        [XmlAttribute]
        public string Name;

        public Color BaseColor;

        public Color GridColor;

        /// <summary>
        /// True for schemes the user made, which are the ones saved to the cache; built-in schemes
        /// are never saved.
        /// </summary>
        [XmlAttribute]
        public bool IsCustom;

        public SceneColoursDefinition() { }

        public SceneColoursDefinition(string name, Color baseColor, Color gridColor, bool isCustom)
        {
            Name = name;
            BaseColor = baseColor;
            GridColor = gridColor;
            IsCustom = isCustom;
        }
    }
}
