/*
 * A listing row that shows one group's name and thumbnail and, when pressed, asks the nearest
 * parent GroupsPanel to open that group's edit page. Initialise must run first because the press
 * forwards the stored group.
 */
using Tallafen.Guides.AssemblyGroups;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR;

namespace Tallafen.Guides.UI
{
    public class GroupsPanelGroupButton : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _groupNameText;
        [SerializeField] private Image _thumbnailImage;

        private AssemblyNodeGroup _group;


        public void Initialise(AssemblyNodeGroup group)
        {
            _group = group;
            _groupNameText.text = group.Name;
            _thumbnailImage.sprite = group.Thumbnail;
        }

        public void OnButtonPressed()
        {
            GetComponentInParent<GroupsPanel>().OnGroupButtonPressed(_group);
        }
    }
}
