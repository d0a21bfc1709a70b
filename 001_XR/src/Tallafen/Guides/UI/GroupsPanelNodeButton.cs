/*
 * A row in the groups panel's node lists that names one CAD node and offers a delete whose effect
 * depends on its NodeButtonType. Plain edit rows remove the node from its group through the parent
 * GroupsPanel. The two multi-select kinds only ask NodeGroupManager's active multi-select handler
 * to drop the node from the pending selection. Hovering a plain edit row turns the node's outline
 * red, and leaving turns it magenta.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR;
using XR.Assembly;
using XR.ProductStructure;
using Color = UnityEngine.Color;
using NodeGroupManager = Tallafen.Guides.AssemblyGroups.NodeGroupManager;

namespace Tallafen.Guides.UI
{
    public class GroupsPanelNodeButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private TextMeshProUGUI _nodeNameText;
        [SerializeField] private GameObject _deleteButton;
        
        private CADNode _node;
        private GuideAssemblyNode _guideNode;
        private GroupsPanel _groupsPanelVM;
        public CADNode CADNode => _node;
        /// <summary>
        /// Shared signature of the three removal paths, so one delete button can call whichever
        /// path Initialise chose.
        /// </summary>
        private delegate void DeleteDel(CADNode node, GuideAssemblyNode guideNode);
        
        private DeleteDel DeleteHandler;

        private GroupsPanel.NodeButtonType _buttonType;

        
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_buttonType == GroupsPanel.NodeButtonType.ExistingGroupStandard)
            {
                ActiveOutlineEffects.UpdateColour(_node, Color.red);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (_buttonType == GroupsPanel.NodeButtonType.ExistingGroupStandard)
            {
                ActiveOutlineEffects.UpdateColour(_node, Color.magenta);
            }
        }
        /// <summary>
        /// Must run before delete is pressed, since it finds the parent panel and picks the
        /// handler. The label prefers the guide node's name over the CAD name, and core-node rows
        /// get no delete button.
        /// </summary>
        public void Initialise(GroupsPanel.NodeButtonType nodeButtonType, CADNode cadNode, bool isCoreNode, GuideAssemblyNode guideNode = null)
        {
            _groupsPanelVM = GetComponentInParent<GroupsPanel>();
            _buttonType = nodeButtonType;

            switch (nodeButtonType)
            {
                case GroupsPanel.NodeButtonType.NewGroupMultiSelect:
                    DeleteHandler = RemoveFromMultiSelectCreate;
                    break;
                case GroupsPanel.NodeButtonType.ExistingGroupMultiSelect:
                    DeleteHandler = RemoveFromExistingGroupMultiSelect;
                    break;
                case GroupsPanel.NodeButtonType.ExistingGroupStandard:
                    DeleteHandler = RemoveNodeFromEditGroupStandard;
                    break;
                default:
                    break;
            }

            _node = cadNode;
            _guideNode = guideNode;

            _nodeNameText.text = guideNode ? guideNode.Name : cadNode.CADName;
            _deleteButton.SetActive(!isCoreNode);
        }

        public void OnDeleteButtonPressed()
        {
            DeleteHandler.Invoke(_node, _guideNode);
        }
        
        private void RemoveNodeFromEditGroupStandard(CADNode node, GuideAssemblyNode guideNode)
        {
            _groupsPanelVM.RemoveNodeFromActiveGroup(guideNode);
        }

        private void RemoveFromExistingGroupMultiSelect(CADNode node, GuideAssemblyNode guideNode)
        {
            NodeGroupManager.Instance.ActiveMultiSelectHandler.RemoveNodeFromEditGroupPanel(node);
        }

        private void RemoveFromMultiSelectCreate(CADNode node, GuideAssemblyNode guideNode)
        {
            NodeGroupManager.Instance.ActiveMultiSelectHandler.RemoveNodeFromGroupCreationPanel(node);
        }

    }
}
