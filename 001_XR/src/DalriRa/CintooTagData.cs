using System.Collections.Generic;
using UnityEngine;

namespace DalriRa
{
    /// <summary>
    /// Class that represents the base tag data from a Cintoo front end.
    /// </summary>
    public class CintooTagData
    {
        /// <summary>
        /// Keeps a tag's properties, its visibility state and the one properties panel that may be
        /// open for it.
        /// </summary>
        protected CintooTagType _tagType;
        protected string _id = string.Empty;
        protected string _listID = string.Empty;
        protected List<System.Tuple<string, string>> _properties = new List<System.Tuple<string, string>>();
        protected bool _processed;
        protected MixedToggleStateEnum _visibilityState;

        private CintooTagPropertiesPanel _tagPropertiesPanel;

        /// <summary>
        /// Action to notify of a change in the visibility state from external sources.
        /// </summary>
        public System.Action<MixedToggleStateEnum> OnVisibilityStateChanged;

        /// <summary>
        /// The type of Cintoo tag this tag represents.
        /// </summary>
        public CintooTagType TagType => _tagType;
        /// <summary>
        /// The ID of the tag. This is used in ListID.
        /// </summary>
        public string ID => _id;
        /// <summary>
        /// The string ID to use when applying the visibility on the tag. This is based on the baseID of the mesh part, and the colorID.
        /// </summary>
        public string ListID => _listID;
        /// <summary>
        /// Bool that denotes whether the tag properties panel is open for this tag.
        /// </summary>
        public bool ShowingPropertiesPanel => _tagPropertiesPanel != null;
        /// <summary>
        /// The most general Tag colour. This can vary dependent on the TagType as well.
        /// </summary>
        public virtual Color TagGroupColor => Color.white;
        /// <summary>
        /// The current Mixed state of visibility.
        /// </summary>
        public MixedToggleStateEnum VisibilityState => _visibilityState;

        /// <summary>
        /// Gets the Properties array. This is the name/value pairs associated with the Tag.
        /// </summary>
        /// <returns>Returns the Properties reference.</returns>
        public virtual ref List<System.Tuple<string, string>> GetProperties() => ref _properties;
        /// <summary>
        /// Changes the visibility state of the Tag.
        /// </summary>
        /// <param name="visibilityState">The new visibility state to set.</param>
        public virtual void ChangeVisibility(MixedToggleStateEnum visibilityState)
        {
            // Setting the same state again fires no event, so listeners can depend on getting
            // changes only.
            if (_visibilityState == visibilityState)
            {
                return;
            }

            _visibilityState = visibilityState;
            OnVisibilityStateChanged?.Invoke(_visibilityState);
        }

        /// <summary>
        /// Called when the Tag has been selected for Properties Panel visualisation.
        /// </summary>
        public void OnTagSelected()
        {
            // At most one panel per tag; selecting the tag again moves the open panel instead of
            // making a second one.
            if (_tagPropertiesPanel == null)
            {
                _tagPropertiesPanel = CintooHelpers.CreateTagPropertiesPanel(this);
            }
            else
            {
                _tagPropertiesPanel.RepositionPanel();
            }
        }

        /// <summary>
        /// Called when a new Project session has been opened.
        /// </summary>
        public void WorkzoneDisabled()
        {
            if (_tagPropertiesPanel != null)
            {
                _tagPropertiesPanel.ClosePanelButtonPressed();
            }
        }

        /// <summary>
        /// Called when the Tag is being removed from the Cintoo Manager.
        /// </summary>
        public virtual void Clear() => OnVisibilityStateChanged = null;
    }
}
