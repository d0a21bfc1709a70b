/*
 * Keeps static track of the one guide object being manipulated and raises ManipulationStateChange
 * with that object and the new state whenever IsManipulating is assigned. ManipulateObject turns
 * grab mode off, records the object, takes apart assembled nodes or groups, and hands an
 * IManipulatable to ManipulationManager. EndManipulation turns manipulation off, reports the end
 * to the grab behaviour for ghost parents, ghosts and shapes, and turns grab mode back on. A
 * second ManipulateObject call replaces the recorded object without ending the first.
 */
using System;
using Tallafen.Guides.UI;
using UnityEngine;
using XR.ProductionLayout;

namespace Tallafen.Guides
{
    public static class GuidesManipulationHandler
    {
        public static event Action<GuidesObject, bool> ManipulationStateChange;

        private static GuidesObject _currentlyManipulatedObject;
        private static bool _isManipulating = false;

        /// <summary>
        /// The setter fires the event on every assignment, even when the value does not change.
        /// Ending a recorded manipulation therefore sends (object, false) and then (null, false).
        /// </summary>
        public static bool IsManipulating
        {
            get => _isManipulating;
            private set
            {
                _isManipulating = value;
                ManipulationStateChange?.Invoke(_currentlyManipulatedObject, _isManipulating);
            }
        }

        public static void ManipulateObject(GuidesObject guidesObject)
        {
            GuidesGrabBehaviour.Instance.SetGrabModeActive(false);
            _currentlyManipulatedObject = guidesObject;
            IsManipulating = true;
            // Only the first matching case runs: an assembled node or group is disassembled, and a
            // shape notifies the grab behaviour.
            if (_currentlyManipulatedObject.IsAssemblyNode && _currentlyManipulatedObject.AsAssemblyNode.IsAssembled)
            {
                _currentlyManipulatedObject.AsAssemblyNode.SetAssembledState(false, true);
            }
            else if(_currentlyManipulatedObject.IsGroup && _currentlyManipulatedObject.AsGroup.IsAssembled)
            {
                _currentlyManipulatedObject.AsGroup.SetAssembledState(false, true);
            }
            else if (_currentlyManipulatedObject.IsShape)
            {
                GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged(true, _currentlyManipulatedObject.AsShape);
            }
            TransformScaler.Instance.SetScalingModeOff();
            // Searches the object and its children. CompInstance is the fallback when none is
            // found.
            IManipulatable manipulable = _currentlyManipulatedObject.GetComponentInChildren<IManipulatable>();
            if (manipulable == null)
            {
                // The fallback reads CompInstance inside a try block. Any exception ends
                // manipulation again, since IsManipulating has already been set true.
                try
                {
                    manipulable = _currentlyManipulatedObject.CompInstance;
                }
                catch (Exception)
                {
                    Debug.LogError("No IManipulatable found to manipulate!");
                    EndManipulation();
                    return;
                }
            }
            ManipulationManager.Instance.ManipulateSpecifiedModel(manipulable, _currentlyManipulatedObject.CompInstance, out _);

            // The manipulation handler takes on the shape's active scale so the handles match its
            // size.
            if (guidesObject.IsShape)
            {
                ManipulationManager.Instance.ManipulationHandler.transform.localScale = guidesObject.AsShape.ActiveTransform.localScale;
            }
            else if (_currentlyManipulatedObject.IsGhost)
            {
                GuidesGrabBehaviour.Instance.OnGhostGrabStateChanged( true, _currentlyManipulatedObject.AsGhost);
            }
            else if (guidesObject.IsGhostParent)
            {
                GuidesGrabBehaviour.Instance.OnGhostParentGrabStateChanged(true, (GhostParent)guidesObject);
            }
        }

        /// <summary>
        /// Also works when nothing is recorded: manipulation is switched off, the event fires with
        /// null, and grab mode returns.
        /// </summary>
        public static void EndManipulation()
        {
            ManipulationManager.Instance.ToggleManipulation(false);
            
            // Unity's object test, so a destroyed object counts as absent here too.
            if (_currentlyManipulatedObject)
            {
                IsManipulating = false;
                if (_currentlyManipulatedObject.IsGhostParent)
                {
                    GuidesGrabBehaviour.Instance.OnGhostParentGrabStateChanged(false, (GhostParent)_currentlyManipulatedObject);
                }
                else if(_currentlyManipulatedObject.IsGhost)
                {
                    GuidesGrabBehaviour.Instance.OnGhostGrabStateChanged( false, (GuidesGhost)_currentlyManipulatedObject);
                    // Saves the assembly node shown in the author info panel, not necessarily the
                    // ghost that was manipulated.
                    if (AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject.IsAssemblyNode)
                    {
                        AuthorMenuInfoPanel.Instance.CurrentlyDisplayedObject.AsAssemblyNode.SaveData(StepTracker.Instance.CurrentStep);
                    }
                }
                else if (_currentlyManipulatedObject.IsShape)
                {
                    GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged?.Invoke(false, null);
                }
                _currentlyManipulatedObject = null;
            }

            IsManipulating = false;
            GuidesGrabBehaviour.Instance.SetGrabModeActive(true);
        }

        /// <summary>
        /// Compares by reference, so other objects leave the current manipulation running.
        /// </summary>
        public static void EndManipulationIfManipulatedObject(GuidesObject guidesObject)
        {
            if (_currentlyManipulatedObject == guidesObject)
            {
                EndManipulation();
            }
        }
    }
}
