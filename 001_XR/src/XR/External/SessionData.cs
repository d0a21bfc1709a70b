/*
 * Holds two pieces: extension methods that turn a SortType into the sort field and order strings
 * for a web call, and a session record read from XML attributes. The record can HTML-decode its
 * name and creator after deserializing.
 */
using System.Xml.Serialization;
using System.Net;

namespace XR.External
{
    public static class SortTypeHelper
    {
        /// <summary>
        /// Ascending and descending variants map to the same field name. Any other value gives an
        /// empty string.
        /// </summary>
        public static string GetSortTypeWebCallString(this SortType sortType)
        {
            switch (sortType)
            {
                case SortType.NameAsc:
                case SortType.NameDes:
                    return "Name";
            
                case SortType.DateAsc:
                case SortType.DateDes:
                    return "ModifiedDate";
                
                case SortType.SizeAsc:
                case SortType.SizeDes:
                    return "FileSize";
                
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Gives "asc" or "desc" according to the variant. Any other value gives an empty string.
        /// </summary>
        public static string GetSortOrderWebCallString(this SortType sortType)
        {
            switch (sortType)
            {
                case SortType.NameAsc:
                case SortType.DateAsc:
                case SortType.SizeAsc:
                    return "asc";
                
                case SortType.NameDes:
                case SortType.DateDes:
                case SortType.SizeDes:
                    return "desc";
                
                default:
                    return string.Empty;
            }
        }
    }
    
    /// <summary>
    /// All values are XML attributes, and most are kept as strings, including flags and counts such
    /// as isRunning and commentCount.
    /// </summary>
    public class SessionData
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string creator;
        [XmlAttribute]
        public int port;
        [XmlAttribute]
        public string startTime;
        [XmlAttribute]
        public string lastCreator;
        [XmlAttribute]
        public string lastStartTime;
        [XmlAttribute]
        public string lastEndTime;
        [XmlAttribute]
        public string arrayOfInvitee;
        [XmlAttribute]
        public string isRunning;
        [XmlAttribute]
        public string commentCount;
        [XmlAttribute]
        public string canDownloadComments;
        [XmlAttribute]
        public string savedModelName;
        [XmlAttribute]
        public string savedModelId;
        [XmlAttribute]
        public string savedExperienceName;
        [XmlAttribute]
        public string savedExperienceData;

        /// <summary>
        /// Some session creators and session names contain illegal XML chars and thus need to be decoded
        /// before being read and acted on. 
        /// </summary>
        public void DecodeStringContent()
        {
            // The name is decoded unconditionally, while the creator is decoded only when
            // non-empty. For example, "A &amp; B" becomes "A & B".
            name = WebUtility.HtmlDecode(name);
            if (!string.IsNullOrEmpty(creator))
            {
                creator = WebUtility.HtmlDecode(creator);
            }
        }
    }
}
