using Cintoo.Viewer.Project;
using UnityEngine;

namespace DalriRa
{
    /// <summary>
    /// One tag of a Cintoo tag list. It shows in its group's colour, and a change of its own
    /// visibility updates its group's summary state.
    /// </summary>
    public class CintooTag : CintooTagData
    {
        private readonly CintooTagGroup _tagGroup;

        public CintooTag(Tag tag, CintooTagGroup tagGroup)
        {
            _tagType = CintooTagType.Tag;
            _id = tag.dataId;
            _listID = tagGroup.ListID;
            _tagGroup = tagGroup;
            _visibilityState = tagGroup.VisibilityState;

            _properties.Add(new System.Tuple<string, string>("ID", _id));
            _properties.Add(new System.Tuple<string, string>("Tag List", tagGroup.Name));
        }

        public CintooTagGroup TagGroup => _tagGroup;

        public override Color TagGroupColor => _tagGroup.TagGroupColor;

        public override void ChangeVisibility(MixedToggleStateEnum visibilityState)
        {
            if (_visibilityState == visibilityState) return;

            base.ChangeVisibility(visibilityState);
            _tagGroup.TagVisibilityChanged();
        }
    }
}
