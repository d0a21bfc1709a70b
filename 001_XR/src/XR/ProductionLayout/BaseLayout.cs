using System.Collections.Generic;
using System.Xml.Serialization;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Used to store layout info (on saving a layout).
    ///
    /// Each sub class relating to a different manager type, should evolve their layout save formats specific to that class.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("layout")]
    public class BaseLayout
    {
        const string UNKNOWN_SOURCE = "unknown_source";
        const string XR_CLIENT_SAVE = "xr_client_save";
        const string EXTRACT_TOP_LEVEL_UTILITY = "extract_top_level_utility";

        /// <summary>
        /// This is the only field given an explicit element name; the others serialise under their
        /// field names.
        /// </summary>
        [XmlElement("source")]
        public string source = string.Empty; // Provides specific parsing and seeding behaviour if from a specific code base
        public string name;
        public string description;
        public string image;
        public List<DisassembledSceneryStruct> BaseDisassembledParts;

        [XmlElement("Component")]
        public LayoutComponent[] Components;

        /// <summary>
        /// Get the auto assigned layout source type from the exact raw string.
        ///
        /// Return 'UnknownSource' if no match and just let the layout invoke where the layout is 'unknown' in origin.
        ///
        /// A bit formal, but there may be other raw input values.
        /// </summary>
        [XmlIgnore]
        public LayoutSourceType GetLayoutSourceType
        {
            // Matching is case-insensitive, so "XR_Client_Save" counts as a client save, but any
            // text that is not listed maps to UnknownSource.
            get
            {
                // Both an empty and a null source read as UnknownSource, the same as an
                // unrecognised value.
                if (string.IsNullOrEmpty(source))
                    return LayoutSourceType.UnknownSource;

                return source.ToLower() switch
                {
                    XR_CLIENT_SAVE => LayoutSourceType.XRClientSave,
                    EXTRACT_TOP_LEVEL_UTILITY => LayoutSourceType.ExtractTopLevelUtility,
                    _ => LayoutSourceType.UnknownSource,
                };
            }
        }

        /// <summary>
        /// Set the auto (raw layout 'source' string) assigned from the _Layout Source Type_ enum
        /// </summary>
        public void SetLayoutSourceType(LayoutSourceType sourceType)
        {
            source = sourceType switch
            {
                LayoutSourceType.UnknownSource => UNKNOWN_SOURCE,
                LayoutSourceType.XRClientSave => XR_CLIENT_SAVE,
                LayoutSourceType.ExtractTopLevelUtility => EXTRACT_TOP_LEVEL_UTILITY,
                _ => UNKNOWN_SOURCE,
            };
        }
    }
}
