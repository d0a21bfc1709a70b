using Tallafen.Guides.AssemblyGroups;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// A group offered in the groups panel's "add to group" list; toggling it on picks the group
    /// the node will be added to.
    /// </summary>
    public class AddToGroupPanelGroupButton : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _groupNameText;
        [SerializeField] private Image _thumbnailImage;
        [SerializeField] private Toggle _toggle;

        private AssemblyNodeGroup _group;

        public AssemblyNodeGroup Group => _group;

        public void Initialise(AssemblyNodeGroup group)
        {
            _group = group;
            if (_groupNameText != null) _groupNameText.text = group.Name;
            if (_thumbnailImage != null) _thumbnailImage.sprite = group.Thumbnail;

            if (_toggle == null) _toggle = GetComponent<Toggle>();
            if (_toggle != null)
            {
                // The toggles of the list are exclusive, so only one group is picked.
                var toggleGroup = transform.parent != null ? transform.parent.GetComponent<ToggleGroup>() : null;
                if (toggleGroup != null) _toggle.group = toggleGroup;
                _toggle.SetIsOnWithoutNotify(false);
                _toggle.onValueChanged.AddListener(OnToggled);
            }
        }

        private void OnToggled(bool isOn)
        {
            GetComponentInParent<GroupsPanel>().OnAddToGroupPanelGroupButtonToggled(isOn, _group);
        }
    }
}
