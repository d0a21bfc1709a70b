/*
 * Adds two optional string settings to the XML client configuration. Each counts as set only when
 * it is non-null and non-empty, and either one being set makes HasConfigSettings true even if the
 * base reports nothing.
 */
using System.Xml.Serialization;
using UnityEngine;

namespace Solrelia.BootFiles
{
    public class ClientConfigurationFileData : BaseClientConfigurationFileData
    {
        [XmlElement]
        public string EnableControllerTooltips;

        [XmlElement]
        public string PointerSmoothing;

        public bool HasEnableControllerTooltipsSetting { get { return !string.IsNullOrEmpty(EnableControllerTooltips); } }
        public bool HasPointerSmoothingSetting { get { return !string.IsNullOrEmpty(PointerSmoothing); } }

        public override bool HasConfigSettings
        {
            get
            {
                return base.HasConfigSettings || HasEnableControllerTooltipsSetting || HasPointerSmoothingSetting;
            }
        }
    }
}
