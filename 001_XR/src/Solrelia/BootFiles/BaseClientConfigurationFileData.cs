using System.Xml.Serialization;

namespace Solrelia.BootFiles
{
    /// <summary>
    /// Settings shared by every client variant, read from the client configuration file. Values are
    /// kept as text ("true"/"false"); an element that is absent or empty counts as "not set".
    /// The file may also list predefined server addresses for the web service panel.
    /// </summary>
    public class BaseClientConfigurationFileData
    {
        [XmlElement]
        public string RenderDoubleSided;

        [XmlElement]
        public string UseTransitioning;

        [XmlElement]
        public string PreDefinedURLsTitle;

        [XmlArray("PreDefinedURLs")]
        [XmlArrayItem("URL")]
        public ConfigurationFileURL[] PreDefinedURLs;

        public bool HasRenderDoubleSidedSetting { get { return !string.IsNullOrEmpty(RenderDoubleSided); } }
        public bool HasUseTransitioningSetting { get { return !string.IsNullOrEmpty(UseTransitioning); } }
        public bool HasPreDefinedURLs { get { return PreDefinedURLs != null && PreDefinedURLs.Length > 0; } }

        /// <summary>
        /// True if any setting that overrides a user preference is present; the predefined
        /// addresses are not preferences and do not count.
        /// </summary>
        public virtual bool HasConfigSettings
        {
            get { return HasRenderDoubleSidedSetting || HasUseTransitioningSetting; }
        }
    }
}
