/*
 * Moves one component instance between groups, into a group or out of one, with -1 meaning no
 * group. Each Undo and Redo looks the ComponentInstance up again by instance id through the undo
 * manager's transform cache, so a component re-created under the same id is found. Each then picks
 * change, remove or add by comparing the previous and new indices, and reports the outcome with
 * the group colour to the layout action listener. NetworkUndoAction passes the raw index pair to a
 * multi-user undo listener.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.MultiUserClient;
using XR.ProductionLayout;

namespace XR.UndoRedo
{
    public class GroupingAction : BaseUndoAction, INetworkCaller, IComponentInstanceReferenceUndoAction
    {
        private readonly GroupingManager _groupedManager;
        private readonly ILayoutActionListener _actionListener;
        private readonly int _instanceId;
        private readonly int _previousGroupIndex = -1;
        private readonly int _newGroupIndex = -1;
        /// <summary>
        /// This field is not readonly because Undo, Redo and NetworkAction replace it with the
        /// instance found by id, and DetailText reads whichever instance was stored last.
        /// </summary>
        private ComponentInstance _componentInstance;

        public GroupingAction(ComponentInstance componentInstance, int previousGroupIndex, int newGroupIndex)
        {
            _groupedManager = GroupingManager.Instance;
            _componentInstance = componentInstance;
            _previousGroupIndex = previousGroupIndex;
            _newGroupIndex = newGroupIndex;
            // The id is kept apart from the instance reference so later lookups and
            // ReferencesComponent work without the original object.
            _instanceId = componentInstance != null ? componentInstance.InstanceId : -1;

            // cache listener before destruction of parent
            _actionListener = ApplicationManager.Instance.LayoutActionListener;
        }

        public bool ReferencesComponent(int componentId)
        {
            return componentId == _instanceId;
        }

        public override string ShortDescription => "Group Component";

        public override string DetailText => _componentInstance.CadFile.Name;

        public override Task Redo()
        {
            // For example, previous 2 and new 5 moves the component to group 5, and previous 2 and
            // new -1 destroys its GroupedComponent and reports -1. Previous -1 and new 5 sets up
            // membership of group 5 using the instance bounds, and when both are -1 nothing
            // happens.
            _componentInstance = UndoManager.Instance.GetTransform(_instanceId).GetComponent<ComponentInstance>();
            if (_previousGroupIndex != -1)
            {
                if (_newGroupIndex != -1)
                {
                    // move to new group
                    var group = _componentInstance.GetComponent<GroupedComponent>();
                    _groupedManager.ChangeGroupedCollection(group, _newGroupIndex);
                    NetworkAction(_newGroupIndex);
                }
                else
                {
                    // remove from group
                    var group = _componentInstance.GetComponent<GroupedComponent>();
                    // Unity delays Object.Destroy until the end of the frame, so the NetworkAction
                    // call just after may still find this GroupedComponent and send its colour.
                    Object.Destroy(group);
                    NetworkAction(-1);
                }
            }
            else if (_newGroupIndex != -1)
            {
                // add to group
                _groupedManager.SetUpGroupedComponent(_newGroupIndex, _componentInstance.gameObject, _componentInstance.Bounds);
                NetworkAction(_newGroupIndex);
            }

            return Task.CompletedTask;
        }

        public override Task Undo()
        {
            // This mirrors Redo with the two indices swapped. For example, an action from 2 to -1
            // is undone by setting the component up in group 2 again.
            _componentInstance = UndoManager.Instance.GetTransform(_instanceId).GetComponent<ComponentInstance>();
            if (_newGroupIndex != -1)
            {
                if (_previousGroupIndex != -1)
                {
                    // move back to original group
                    var group = _componentInstance.GetComponent<GroupedComponent>();
                    _groupedManager.ChangeGroupedCollection(group, _previousGroupIndex);
                    NetworkAction(_previousGroupIndex);
                }
                else
                {
                    // remove from group
                    var group = _componentInstance.GetComponent<GroupedComponent>();
                    Object.Destroy(group);
                    NetworkAction(-1);
                }
            }
            else if (_previousGroupIndex != -1)
            {
                // add to group
                _groupedManager.SetUpGroupedComponent(_previousGroupIndex, _componentInstance.gameObject, _componentInstance.Bounds);
                NetworkAction(_previousGroupIndex);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends the instance id and both stored indices, including -1 for no group, without
        /// deciding a direction.
        /// </summary>
        public void NetworkUndoAction(MultiUserClient.IUndoActionListener undoActionListener)
        {
            undoActionListener.Group(_instanceId, _previousGroupIndex, _newGroupIndex);
        }

        /// <summary>
        /// Reports the current membership to the listener cached in the constructor, and sends
        /// nothing if that listener was null. The colour defaults to white (1,1,1) when no
        /// GroupedComponent is found, and only its red, green and blue go out, packed into a
        /// Vector3.
        /// </summary>
        private void NetworkAction(int newGroupIndex)
        {
            if (_actionListener != null)
            {
                _componentInstance = UndoManager.Instance.GetTransform(_instanceId).GetComponent<ComponentInstance>();
                var group = _componentInstance.GetComponent<GroupedComponent>();
                var groupColour = new Color(1f, 1f, 1f);
                if (group != null)
                {
                    groupColour = group.GetCurrentMaterialColour();
                }
                _actionListener.GroupComponent(_componentInstance.InstanceId, newGroupIndex, new Vector3(groupColour.r, groupColour.g, groupColour.b));
            }
        }
    }
}
