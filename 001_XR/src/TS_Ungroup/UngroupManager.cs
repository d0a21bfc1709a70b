/*
 * Scene-wide coordinator for ungroup mode. It is reached through Instance, set in Awake. It tracks
 * registered UngroupBehaviours to enable or disable the menu toggle. It broadcasts mode changes so
 * each behaviour shows or hides its bounding boxes. It holds the shared processing flag. Enabling
 * the mode hooks the primary controller trigger and starts a coroutine that polls gaze focus each
 * frame and sets hover materials. A trigger press ungroups the focused node. Undo and redo find
 * nodes by instance id and node name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia.InteractionMenu;
using Solrelia.OpenXR;
using UnityEngine;
using XR.ProductionLayout;
using XR.UndoRedo;

namespace TS_Ungroup
{
	public class UngroupManager : MonoBehaviour
	{
		[SerializeField] private List<UngroupBehaviour> _ungroupBehaviours = new List<UngroupBehaviour>();

        [SerializeField] private Material _boundingBoxMaterial;
		[SerializeField] private Material _hoveredMaterial;
        private bool _isProcessingExperience;

		public event Action<bool> UngroupModeChanged;

		public static UngroupManager Instance { get; private set; }
		public bool IsProcessing => _isProcessingExperience;
		public Material BoundingBoxMaterial => _boundingBoxMaterial;
		public Material HoveredMaterial => _hoveredMaterial;

        private GestureManager _gestureManager;
		private GazeManager _gazeManager;
		private bool _hasEvents;
		private GameObject _focusedObject;
		private UngroupBehaviour _lastFocusedUngroupBehaviour;
		private UngroupNode _focusedUngroupNode;

		/// <summary>
		/// _hasEvents stops a second trigger subscription and a second hover coroutine on repeated
		/// calls. The mode event still fires on every call.
		/// </summary>
		public void EnableUngroup()
        {
            if (!_hasEvents)
            {
                _hasEvents = true;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += UngroupFocusedNode;
                StartCoroutine(MonitorUngroupHover());
			}

			UngroupModeChanged?.Invoke(true);
        }

        /// <summary>
        /// Clearing _hasEvents ends the hover coroutine after its current pass. The focused node is
        /// switched back to the non-hovered material before listeners hide the boxes.
        /// </summary>
        public void DisableUngroup()
        {
            if (_hasEvents)
            { 
                _hasEvents = false;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= UngroupFocusedNode;

                if (_focusedUngroupNode != null && _focusedObject != null)
					_focusedUngroupNode.SetBoundsState(false, _focusedObject); 
			}

			UngroupModeChanged?.Invoke(false);
		}

        public void UngroupNodeFromName(ComponentInstance instance, string nodeName)
        {
            // Lookup includes inactive nodes. A missing name is only logged.
            UngroupNode child = GetChildUngroupNodeByName(instance, nodeName);

            if (child != null)
            {
                Debug.LogWarningFormat("Ungrouping Node with name {0} found in instance {1}", nodeName, instance.name);
                child.RequestNodeUngroup();
            }
            else
			    Debug.LogErrorFormat("No UngroupNode with name {0} found in instance {1}", nodeName, instance.name);
		}

        public void SetIsProcessingState(bool isProcessing)
        {
            Debug.LogWarning("In UngroupManager, setting IsProcessing to " + isProcessing);
            _isProcessingExperience = isProcessing;
		}

		public void UndoUngroup(int instanceId, string nodeName)
        {
            // The node is looked up inside the component with this instance id. UndoUngroup
            // reactivates the node and destroys its replacement. Only the presenter broadcasts the
            // undo.
            ComponentInstance componentInstance = BaseComponentManagerBase.Instance.GetComponentForInstance(instanceId);
            UngroupNode node = GetChildUngroupNodeByName(componentInstance, nodeName);
            node.UndoUngroup();

            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            { 
                ApplicationManager.Instance.LayoutActionListener?.UngroupComponentUndo(instanceId, nodeName);
            }
        }

        public void RedoUngroup(int instanceId, string nodeName)
        {
			ComponentInstance componentInstance = BaseComponentManagerBase.Instance.GetComponentForInstance(instanceId);
			UngroupNode node = GetChildUngroupNodeByName(componentInstance, nodeName);
			// Redo requests a fresh ungroup, loading the sub-model again because undo destroyed
			// the previous replacement. A presenter broadcast happens inside UngroupBehaviour's
			// ungroup path.
			node.RequestNodeUngroup();
		}

        public void AddNewUngroupBehaviour(UngroupBehaviour newUngroupBehaviour)
        {
            // After Add the count is at least one, so the menu toggle is enabled.
            _ungroupBehaviours.Add(newUngroupBehaviour);

            if (_ungroupBehaviours.Count > 0)
                MenuRowLayoutManipulate.Instance.SetUngroupModeToggleActiveState(true);
        }

        public void RemoveUngroupBehaviour(UngroupBehaviour deletedBehaviour)
        {
            // Removing a behaviour that is not in the list changes nothing. The toggle is disabled
            // once the list is empty.
            _ungroupBehaviours.Remove(deletedBehaviour);

            if (_ungroupBehaviours.Count < 1)
                MenuRowLayoutManipulate.Instance.SetUngroupModeToggleActiveState(false);
        }

		private UngroupNode GetChildUngroupNodeByName(ComponentInstance instance, string nodeName)
        {
			UngroupNode child = null;

            // Passing true includes inactive objects, so nodes hidden after being ungrouped can
            // still be found for undo. The first match in hierarchy order wins. The result is null
            // if nothing matches.
            foreach (UngroupNode node in instance.gameObject.GetComponentsInChildren<UngroupNode>(true))
            {
                if (node.name == nodeName)
                {
                    child = node;
                    break;
                }
            }

            return child;
        }

        private void UngroupFocusedNode()
        {
            // Trigger presses while the pointer is over UI are ignored.
            if (!_gazeManager.PointerRay.IsOnUI)
            {
                if (_focusedUngroupNode != null)
			        _focusedUngroupNode.RequestNodeUngroup();
            }
		}

        // Poll the gaze manager for gaze hover changes
		private IEnumerator MonitorUngroupHover()
        {
            // Runs once per frame while _hasEvents is true. The condition is checked after the
            // yield, so a pass always runs before it can stop.
            do
            {
                var newFocusedObj = _gazeManager.PointerRay.FocusedObject;

                // No hovered object, deactivate Ungroup any focused node
                if (newFocusedObj == null && _focusedUngroupNode != null && _focusedObject)
                {
                    // The gaze left every object, so the previously hovered node goes back to the
                    // non-hovered material.
                    _focusedUngroupNode.SetBoundsState(false, _focusedObject);
                    _focusedUngroupNode = null;
                }

				// Ignore extra collider entries for same object (cost saving check)
				if (newFocusedObj != null && newFocusedObj != _focusedObject)
                {
                    // Entered only when focus moves to a different object. For focus A, A, B over
                    // three frames: frame 1 highlights A's node, frame 2 does nothing, and frame 3
                    // restores A's node and highlights B's.
                    UngroupNode newFocusedUngroupNode = newFocusedObj.GetComponentInParent<UngroupNode>();

                    if (_focusedUngroupNode != null && _focusedObject != null)
                        _focusedUngroupNode.SetBoundsState(false, _focusedObject);

                    if (newFocusedUngroupNode != null)
                        newFocusedUngroupNode.SetBoundsState(true, newFocusedObj);

                    // May be null when the new object has no UngroupNode above it. Trigger presses
                    // then do nothing.
                    _focusedUngroupNode = newFocusedUngroupNode;
                }

                // Updated every frame, including to null, so the next frame compares against the
                // latest focus.
                _focusedObject = newFocusedObj;

			    yield return null;

            } while (_hasEvents);
        }

        private void Awake()
        {
            Instance = this;
            _gestureManager = GestureManager.Instance;
            _gazeManager = GazeManager.Instance;
		}

        private void OnDestroy()
        {
            // Unsubscribes only if EnableUngroup subscribed and DisableUngroup did not undo it.
            if (_hasEvents)
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= UngroupFocusedNode;
		}
	}
}
