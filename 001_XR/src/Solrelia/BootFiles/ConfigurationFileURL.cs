/*
 * Holds XML-serialisable data for a named configuration URL and for a share-link session read from
 * a Session root element, and turns that session into the program's SessionData.
 */
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.External;
using System;
using Debug = UnityEngine.Debug;

namespace Solrelia.BootFiles
{
    public class ConfigurationFileURL
    {
        [XmlAttribute]
        public string Name;
        [XmlAttribute]
        public string Description;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor so it can create instances while
        /// reading.
        /// </summary>
        public ConfigurationFileURL() { }

        public ConfigurationFileURL(string name, string description)
        {
            Name = name;
            Description = description;
        }
    }

    [System.Serializable]
    [XmlRoot("Session")]
    public class ShareLinkSessionData
    {
        [XmlElement]
        public string Server;

        [XmlElement]
        public string Name;
        [XmlElement]
        public string SavedModelName;
        [XmlElement]
        public string SavedModelId;
        [XmlElement]
        public string SavedExperienceName;
        [XmlElement]
        public string DownloadModelUrl;
        [XmlElement]
        public string DownloadExperienceUrl;


        //test code to print out share link data
        public void PrintDetails()
        {
            // Logs only three of the session's fields.
            UnityEngine.Debug.Log("Server=" + this.Server + ", Name=" + this.Name + ", SavedModelName=" + this.SavedModelName);
        }

        /// <summary>
        /// Only the name, model id and experience name carry over, and the creator is fixed to
        /// "ShareLink"; the server, model name and both download URLs are dropped.
        /// </summary>
        public SessionData GetSavedSessionDataFromShareLink()
        {
            return new SessionData
            {
                name = Name,
                creator = "ShareLink",
                savedModelId = SavedModelId,
                savedExperienceName = SavedExperienceName
            };

        }
    }
}
