using System.Xml.Serialization;

namespace XR.External
{
    /// <summary>
    /// The descriptive data kept in a world scene's .tsSceneData file beside its scene bundle.
    /// </summary>
    [System.Serializable]
    [XmlRoot("WorldSceneMetaData")]
    public class WorldSceneMetaData
    {
        [XmlElement]
        public string DisplayName;

        [XmlElement]
        public string Description;

        /// <summary>
        /// Tidies the values just read: surrounding white space is dropped and a blank value counts
        /// as not given (null), so callers can fall back to the scene's file name.
        /// </summary>
        public void Initialise()
        {
            DisplayName = Tidy(DisplayName);
            Description = Tidy(Description);
        }

        private static string Tidy(string value)
        {
            if (value == null)
            {
                return null;
            }

            value = value.Trim();
            return value.Length == 0 ? null : value;
        }
    }
}
