using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using UnityEngine;
using XR.ProductionLayout;
using XR.Utility;

namespace Solrelia.Checklists
{
    /// <summary>
    /// One step of a checklist: what to check (summary, description), its result (status, text
    /// comment, attached session comment), where it is (a pin in model-root space) and which parts
    /// it concerns. Every change marks the checklist modified and is reported to the checklists
    /// manager, which updates the panels and, on the presenter, mirrors the change to the session.
    /// </summary>
    public class ChecklistStep
    {
        private const char CSV_SEPARATOR = ',';

        [XmlElement("Summary")]
        public string Summary = string.Empty;

        [XmlElement("Description")]
        public string Description = string.Empty;

        [XmlElement("StepStatus")]
        public StepStatus StepStatus = StepStatus.Undefined;

        [XmlElement("Comment")]
        public string Comment = string.Empty;

        [XmlElement("AttachedSessionCommentGUID")]
        public string AttachedSessionCommentGUID = string.Empty;

        /// <summary>
        /// The pin's position and rotation (Euler angles) relative to the model root; empty while
        /// no pin has been placed.
        /// </summary>
        [XmlElement("PinPosition")]
        public string PinPosition = string.Empty;

        [XmlElement("PinRotation")]
        public string PinRotation = string.Empty;

        /// <summary>
        /// The linked parts as component instance IDs, as stored in the file.
        /// </summary>
        [XmlArray("LinkedParts")]
        [XmlArrayItem("InstanceId")]
        public List<int> LinkedPartInstanceIDs = new List<int>();

        /// <summary>
        /// The linked parts of the loaded layout.
        /// </summary>
        [XmlIgnore]
        public List<ComponentInstance> LinkedParts = new List<ComponentInstance>();

        private Checklist _checklist;
        /// <summary>
        /// IDs of linked parts that the layout has not loaded yet.
        /// </summary>
        private readonly List<int> _pendingInstanceIDs = new List<int>();

        /// <summary>
        /// The step's position in its checklist, or -1 while it is in none. It follows inserts and
        /// removals of other steps.
        /// </summary>
        [XmlIgnore]
        public int StepIndex => _checklist != null && _checklist.Steps != null ? _checklist.Steps.IndexOf(this) : -1;

        #region Initialisation
        public void Initialise(Checklist checklist)
        {
            _checklist = checklist;
        }

        /// <summary>
        /// A new step of an ad-hoc checklist: no pin, no parts, status undefined.
        /// </summary>
        public void InitialiseAsAdhoc(Checklist checklist)
        {
            _checklist = checklist;
            Summary = "New Step";
            Description = string.Empty;
            StepStatus = StepStatus.Undefined;
            Comment = string.Empty;
            AttachedSessionCommentGUID = string.Empty;
            PinPosition = string.Empty;
            PinRotation = string.Empty;
            LinkedPartInstanceIDs.Clear();
            LinkedParts.Clear();
            _pendingInstanceIDs.Clear();
        }

        /// <summary>
        /// A template step carries no results: status, comment and attached comment start empty.
        /// </summary>
        public void ClearResults()
        {
            StepStatus = StepStatus.Undefined;
            Comment = string.Empty;
            AttachedSessionCommentGUID = string.Empty;
        }
        #endregion Initialisation

        #region Text & Status
        public string GetStepNumberText()
        {
            int stepCount = _checklist != null && _checklist.Steps != null ? _checklist.Steps.Count : 0;
            return string.Format("Step {0} of {1}", StepIndex + 1, stepCount);
        }

        public void SetStepStatus(StepStatus stepStatus)
        {
            if (StepStatus == stepStatus)
            {
                return;
            }

            StepStatus = stepStatus;
            OnStepModified(ChecklistModificationType.StepStatus);
        }

        public void SetSummary(string summary)
        {
            if (Summary == summary)
            {
                return;
            }

            Summary = summary;
            OnStepModified(ChecklistModificationType.StepSummary);
        }

        public void SetDescription(string description)
        {
            if (Description == description)
            {
                return;
            }

            Description = description;
            OnStepModified(ChecklistModificationType.StepDescription);
        }

        public void SetComment(string comment)
        {
            if (Comment == comment)
            {
                return;
            }

            Comment = comment;
            OnStepModified(ChecklistModificationType.StepTextComment);
        }

        public void SetAttachedSessionCommentGUID(string commentGUID)
        {
            if (AttachedSessionCommentGUID == commentGUID)
            {
                return;
            }

            AttachedSessionCommentGUID = commentGUID;
            OnStepModified(ChecklistModificationType.StepLinkedSessionComment);
        }
        #endregion Text & Status

        #region Pin
        public bool HasPinDefinition()
        {
            return !string.IsNullOrEmpty(PinPosition);
        }

        public Vector3 GetPinPosition()
        {
            return PinPosition.ToVector3();
        }

        public Quaternion GetPinRotation()
        {
            return Quaternion.Euler(PinRotation.ToVector3());
        }

        /// <summary>
        /// Places the pin, given relative to the model root.
        /// </summary>
        public void SetPinTransform(Vector3 localPosition, Quaternion localRotation)
        {
            PinPosition = localPosition.ToFullString();
            PinRotation = localRotation.eulerAngles.ToFullString();
            OnStepModified(ChecklistModificationType.StepPinTransform);
        }

        /// <summary>
        /// Position then rotation as six comma-separated numbers; empty while there is no pin.
        /// </summary>
        public string GetPinTransformCSVString()
        {
            return HasPinDefinition() ? PinPosition + CSV_SEPARATOR + PinRotation : string.Empty;
        }

        /// <summary>
        /// Reads what GetPinTransformCSVString wrote; an empty string removes the pin, and text
        /// that is not six numbers is logged and ignored.
        /// </summary>
        public void SetPinTransformFromCSVString(string csv)
        {
            if (string.IsNullOrEmpty(csv))
            {
                PinPosition = string.Empty;
                PinRotation = string.Empty;
                OnStepModified(ChecklistModificationType.StepPinTransform);
                return;
            }

            string[] values = csv.Split(CSV_SEPARATOR);
            float[] numbers = new float[6];
            if (values.Length != 6)
            {
                Debug.LogError("Step pin transform needs six values, received: " + csv);
                return;
            }

            for (int i = 0; i < 6; i++)
            {
                if (!float.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                {
                    Debug.LogError("Step pin transform holds a value that is not a number: " + csv);
                    return;
                }
            }

            SetPinTransform(new Vector3(numbers[0], numbers[1], numbers[2]), Quaternion.Euler(numbers[3], numbers[4], numbers[5]));
        }
        #endregion Pin

        #region Linked Parts
        public void AddLinkedPart(ComponentInstance part)
        {
            if (part == null || LinkedParts.Contains(part))
            {
                return;
            }

            LinkedParts.Add(part);
            OnStepModified(ChecklistModificationType.StepLinkedPartsChanged);
        }

        public void RemoveLinkedPart(ComponentInstance part)
        {
            if (LinkedParts.Remove(part))
            {
                OnStepModified(ChecklistModificationType.StepLinkedPartsChanged);
            }
        }

        /// <summary>
        /// Drops parts that have been destroyed (removed from the layout).
        /// </summary>
        public void RemoveNullParts()
        {
            LinkedParts.RemoveAll(part => part == null);
        }

        /// <summary>
        /// The instance IDs of the linked parts, comma separated, for the session.
        /// </summary>
        public string GetHighlightedPartsInstanceIDCSVString()
        {
            List<string> ids = new List<string>();
            foreach (ComponentInstance part in LinkedParts)
            {
                if (part != null && part.InstanceId >= 0)
                {
                    ids.Add(part.InstanceId.ToString(CultureInfo.InvariantCulture));
                }
            }

            return string.Join(CSV_SEPARATOR.ToString(), ids);
        }

        /// <summary>
        /// Replaces the linked parts with the instances named in the session's ID list.
        /// </summary>
        public void SetLinkedPartsByInstanceIDCSVString(string csv)
        {
            LinkedPartInstanceIDs = ParseInstanceIDs(csv);
            LinkComponentInstancesFromIDs();
            OnStepModified(ChecklistModificationType.StepLinkedPartsChanged);
        }

        /// <summary>
        /// Stores the linked parts as instance IDs for the file; IDs still waiting for their part
        /// are kept.
        /// </summary>
        public void SaveLinkedPartComponentInstanceIDs()
        {
            List<int> ids = new List<int>();
            foreach (ComponentInstance part in LinkedParts)
            {
                if (part != null && part.InstanceId >= 0 && !ids.Contains(part.InstanceId))
                {
                    ids.Add(part.InstanceId);
                }
            }

            foreach (int pendingId in _pendingInstanceIDs)
            {
                if (!ids.Contains(pendingId))
                {
                    ids.Add(pendingId);
                }
            }

            LinkedPartInstanceIDs = ids;
        }

        /// <summary>
        /// Resolves the stored instance IDs against the layout; the ones not loaded yet wait for
        /// NotifyComponentInstanceAvailable.
        /// </summary>
        public void LinkComponentInstancesFromIDs()
        {
            LinkedParts.Clear();
            _pendingInstanceIDs.Clear();

            if (LinkedPartInstanceIDs == null)
            {
                LinkedPartInstanceIDs = new List<int>();
            }

            foreach (int instanceId in LinkedPartInstanceIDs)
            {
                ComponentInstance part = BaseComponentManagerBase.Instance != null ? BaseComponentManagerBase.Instance.GetComponentForInstance(instanceId) : null;
                if (part != null)
                {
                    if (!LinkedParts.Contains(part))
                    {
                        LinkedParts.Add(part);
                    }
                }
                else if (!_pendingInstanceIDs.Contains(instanceId))
                {
                    _pendingInstanceIDs.Add(instanceId);
                }
            }
        }

        public void NotifyComponentInstanceAvailable(int componentInstanceID)
        {
            if (!_pendingInstanceIDs.Contains(componentInstanceID) || BaseComponentManagerBase.Instance == null)
            {
                return;
            }

            ComponentInstance part = BaseComponentManagerBase.Instance.GetComponentForInstance(componentInstanceID);
            if (part == null)
            {
                return;
            }

            _pendingInstanceIDs.Remove(componentInstanceID);
            if (!LinkedParts.Contains(part))
            {
                LinkedParts.Add(part);
            }

            // The part was linked all along, so the checklist is not marked modified; the panels
            // are told so they outline and list it.
            if (ChecklistsManager.Instance != null)
            {
                ChecklistsManager.Instance.NotifyStepEdited(this, ChecklistModificationType.StepLinkedPartsChanged);
            }
        }

        private static List<int> ParseInstanceIDs(string csv)
        {
            List<int> ids = new List<int>();
            if (string.IsNullOrEmpty(csv))
            {
                return ids;
            }

            foreach (string value in csv.Split(CSV_SEPARATOR))
            {
                if (int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) && !ids.Contains(id))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }
        #endregion Linked Parts

        private void OnStepModified(ChecklistModificationType modificationType)
        {
            if (_checklist != null)
            {
                _checklist.SetModified();
            }

            if (ChecklistsManager.Instance != null)
            {
                ChecklistsManager.Instance.NotifyStepEdited(this, modificationType);
            }
        }
    }
}
