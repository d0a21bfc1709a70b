using System.Collections.Generic;
using Cintoo.Viewer.Project;
using UnityEngine;

namespace DalriRa
{
    /// <summary>
    /// One tag list of the open Cintoo project with its tags. Its colour is made from the list id, so
    /// a list keeps its colour between sessions; its visibility follows its workzone and is passed
    /// on to its tags.
    /// </summary>
    public class CintooTagGroup : CintooTagData
    {
        private readonly string _name;
        private readonly string _workzoneID;
        private readonly Color _tagGroupColor;
        private List<CintooTag> _tags = new List<CintooTag>();
        private bool _settingTagVisibility;

        public CintooTagGroup(TagList tagList)
        {
            _tagType = CintooTagType.TagGroup;
            _id = tagList.id;
            _listID = tagList.id;
            _name = tagList.name;
            _visibilityState = MixedToggleStateEnum.On;

            // Tag lists belong to the workzone that is open.
            _workzoneID = CintooInteractionManager.Instance != null ? CintooInteractionManager.Instance.RootWorkzoneID : string.Empty;
            _tagGroupColor = CintooHelpers.ColourFromID(tagList.id);

            _properties.Add(new System.Tuple<string, string>("Name", _name));
            _properties.Add(new System.Tuple<string, string>("ID", _id));
        }

        public string Name => _name;

        /// <summary>
        /// The workzone the list belongs to; empty for the project's own workzone.
        /// </summary>
        public string WorkzoneID => _workzoneID;

        public IReadOnlyList<CintooTag> Tags => _tags;

        public override Color TagGroupColor => _tagGroupColor;

        public void SetTags(List<CintooTag> tags)
        {
            _tags = tags ?? new List<CintooTag>();
            _properties.RemoveAll(p => p.Item1 == "Tags");
            _properties.Add(new System.Tuple<string, string>("Tags", _tags.Count.ToString()));

            SetTagsVisibility(_visibilityState);
        }

        /// <summary>
        /// Follows the workzone: a hidden workzone hides the group, a shown one shows it.
        /// </summary>
        public void WorkzoneVisibilityStateChanged(MixedToggleStateEnum workzoneVisibilityState)
        {
            ChangeVisibility(workzoneVisibilityState == MixedToggleStateEnum.Off ? MixedToggleStateEnum.Off : MixedToggleStateEnum.On);
        }

        public override void ChangeVisibility(MixedToggleStateEnum visibilityState)
        {
            base.ChangeVisibility(visibilityState);

            // Mixed is a summary of the tags, so it is not pushed down to them.
            if (visibilityState == MixedToggleStateEnum.Mixed) return;

            SetTagsVisibility(visibilityState);
        }

        /// <summary>
        /// Recomputes the group's state from its tags: On or Off when they all agree, Mixed otherwise.
        /// </summary>
        public void TagVisibilityChanged()
        {
            if (_settingTagVisibility || _tags.Count == 0) return;

            var first = _tags[0].VisibilityState;
            var summary = _tags.TrueForAll(t => t.VisibilityState == first) ? first : MixedToggleStateEnum.Mixed;
            base.ChangeVisibility(summary);
        }

        private void SetTagsVisibility(MixedToggleStateEnum visibilityState)
        {
            _settingTagVisibility = true;
            foreach (var tag in _tags)
            {
                tag.ChangeVisibility(visibilityState);
            }
            _settingTagVisibility = false;
        }

        public override void Clear()
        {
            foreach (var tag in _tags)
            {
                tag.Clear();
            }
            _tags.Clear();
            base.Clear();
        }
    }
}
