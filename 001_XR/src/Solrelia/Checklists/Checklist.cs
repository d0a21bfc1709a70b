using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Solrelia.Checklists
{
    /// <summary>
    /// A checklist: its name, summary and description, its steps with their states, and where it
    /// was worked on (model, session, experience and the user's view). It is stored as
    /// Checklist.xml inside Checklist.exp (a template) or ChecklistInstance.exp (a saved instance),
    /// read by LoadChecklistFile and written through ZipUtilities.SaveToZipBytes. It remembers
    /// whether it has been modified since it was initialised.
    /// </summary>
    [XmlRoot("Checklist")]
    public class Checklist
    {
        private const string ADHOC_CHECKLIST_NAME = "Ad-Hoc Checklist";

        [XmlElement("Name")]
        public string Name;

        [XmlElement("Summary")]
        public string Summary;

        [XmlElement("Description")]
        public string Description;

        [XmlElement("ModelId")]
        public Guid ModelId;

        [XmlElement("SessionName")]
        public string SessionName;

        [XmlElement("ExperienceName")]
        public string ExperienceName;

        /// <summary>
        /// The user's position and rotation and the point looked at when saved, in model-root
        /// space, as comma-separated vectors.
        /// </summary>
        [XmlElement("UserPosition")]
        public string UserPosition;

        [XmlElement("UserRotation")]
        public string UserRotation;

        [XmlElement("ModelPosition")]
        public string ModelPosition;

        [XmlArray("Steps")]
        [XmlArrayItem("Step")]
        public List<ChecklistStep> Steps = new List<ChecklistStep>();

        /// <summary>
        /// The server instance this checklist is saved to; given by the checkout, not stored in the
        /// file.
        /// </summary>
        [XmlIgnore]
        public Guid CheckedOutInstanceID;

        /// <summary>
        /// The zipped Checklist.xml made for upload.
        /// </summary>
        [XmlIgnore]
        public byte[] ZipData;

        private bool _isModified;

        /// <summary>
        /// Links every step to this checklist and starts the modified tracking afresh.
        /// </summary>
        public void Initialise()
        {
            if (Steps == null)
            {
                Steps = new List<ChecklistStep>();
            }

            foreach (ChecklistStep step in Steps)
            {
                step.Initialise(this);
            }

            _isModified = false;
        }

        /// <summary>
        /// A template checked out by the host takes the template's name from its identifier.
        /// </summary>
        public void InitialiseAsHost(string checklistName)
        {
            Initialise();

            if (!string.IsNullOrEmpty(checklistName))
            {
                Name = checklistName;
            }
        }

        /// <summary>
        /// An ad-hoc checklist starts empty; its steps are added as the host goes.
        /// </summary>
        public void InitialiseAsAdhoc()
        {
            Name = ADHOC_CHECKLIST_NAME;
            Summary = string.Empty;
            Description = string.Empty;
            Steps = new List<ChecklistStep>();
            Initialise();
        }

        public bool GetChecklistModifiedStatus()
        {
            return _isModified;
        }

        /// <summary>
        /// Called by the steps whenever they change.
        /// </summary>
        public void SetModified()
        {
            _isModified = true;
        }

        public void SetName(string newName)
        {
            if (Name != newName)
            {
                Name = newName;
                _isModified = true;
            }
        }

        public void SetSummary(string newSummary)
        {
            if (Summary != newSummary)
            {
                Summary = newSummary;
                _isModified = true;
            }
        }

        public void SetDescription(string newDescription)
        {
            if (Description != newDescription)
            {
                Description = newDescription;
                _isModified = true;
            }
        }

        /// <summary>
        /// Writes each step's linked parts as component instance IDs, ready for the file.
        /// </summary>
        public void SaveAllStepsLinkedPartComponentInstanceIDs()
        {
            foreach (ChecklistStep step in Steps)
            {
                step.SaveLinkedPartComponentInstanceIDs();
            }
        }

        /// <summary>
        /// Resolves each step's stored component instance IDs into the parts of the loaded layout.
        /// </summary>
        public void LinkAllStepsComponentInstancesFromIDs()
        {
            foreach (ChecklistStep step in Steps)
            {
                step.LinkComponentInstancesFromIDs();
            }
        }

        /// <summary>
        /// A component instance added to the layout after loading is linked to every step that
        /// was waiting for it.
        /// </summary>
        public void NotifyComponentInstanceAvailable(int componentInstanceID)
        {
            foreach (ChecklistStep step in Steps)
            {
                step.NotifyComponentInstanceAvailable(componentInstanceID);
            }
        }
    }
}
