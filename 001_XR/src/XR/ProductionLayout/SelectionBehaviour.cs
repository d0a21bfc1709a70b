/*
 * Lets the user pick components with the primary controller trigger while highlighting what the
 * pointer ray is on. EnableSelection hooks a caller-supplied action to the trigger and, the first
 * time, starts a per-frame hover loop. The loop shows a bounding box with a tinted copy of the
 * highlight material on movable components, and a tooltip on other components and on scenery that
 * may not be selected. DisableSelection pauses the loop and removes the trigger hook, which ends
 * the loop, while SetActiveState(false) only pauses it. Start must run before EnableSelection,
 * since it fetches the managers.
 */
using System;
using System.Collections;
using Solrelia.OpenXR;
using UnityEngine;
using XR.General;

namespace XR.ProductionLayout
{
    public class SelectionBehaviour : MonoBehaviour
    {
        [SerializeField]
        private Material highlightMaterial = null;

        /// <summary>
        /// Decides whether scenery under the pointer may be selected or only gets a refusal
        /// tooltip.
        /// </summary>
        private bool _canSelectScenery = false;
        private ComponentManager _compManager;
        private GestureManager _gestureManager;
        private GazeRayHandler _pointerRayHandler;
        /// <summary>
        /// True while _selectAction is on the trigger event; the hover loop runs only while it
        /// holds.
        /// </summary>
        private bool _hasEvents = false;
        /// <summary>
        /// Clearing this pauses the hover loop without ending it.
        /// </summary>
        private bool _isSelecting = false;
        private Action _selectAction;
        private Material _highlightMaterialInstance;

        public Material CurrentHighlightMaterial
        {
            get { return _highlightMaterialInstance; }
        }

        public void DisableSelection()
        {
            StopSelecting();

            if (_hasEvents)
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= _selectAction;
                _hasEvents = false;
            }
        }

        public void EnableSelection(Action selectAction, Color colour, bool canSelectScenery)
        {
            EnsureHighlightMaterialInstance();

            // A later call with a different action swaps the trigger subscription; the same action
            // stays subscribed once.
            if (_hasEvents && selectAction != _selectAction)
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= _selectAction;
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += selectAction;
                _selectAction = selectAction;
            }
            _canSelectScenery = canSelectScenery;
            // The tint goes to the instance's _Color property, never the inspector asset.
            _highlightMaterialInstance.SetColor("_Color", colour);
            _isSelecting = true;

            // Only the first enable, or the first after DisableSelection, subscribes and starts
            // the hover loop.
            if (!_hasEvents)
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += selectAction;
                _selectAction = selectAction;
                _hasEvents = true;
                StartCoroutine(MonitorHover());
            }
        }

        /// <summary>
        /// Only pauses the hover: the trigger stays subscribed, so the select action still fires.
        /// Passing true does nothing; resuming needs EnableSelection.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            if (!isActive && _isSelecting)
            {
                StopSelecting();
            }
        }

        private IEnumerator MonitorHover()
        {
            GameObject previousFocusedObject = null;
            ComponentInstance instance = null;
            LayoutComponent layoutData = null;
            EnsureHighlightMaterialInstance();

            do
            {
                if (!_isSelecting)
                {
                    // While paused, waits without reading the ray until selecting resumes or the
                    // events are removed, which ends the loop.
                    yield return new WaitUntil(() => _isSelecting || !_hasEvents);
                }

                if (_isSelecting && _hasEvents)
                {
                    GameObject focusedObject = _pointerRayHandler.FocusedObject;

                    // Work is done only when the focused object changes, so boxes and tooltips
                    // update once per change.
                    if (focusedObject != previousFocusedObject)
                    {
                        // Hides the box from the previous hover; only movable components got one.
                        if (instance != null && layoutData != null && layoutData.Type == ComponentType.Movable)
                        {
                            instance.HideBoundingBox();
                        }

                        if (focusedObject != null)
                        {
                            SceneryAssembly scenery = focusedObject.GetComponentInParent<SceneryAssembly>();

                            if (scenery != null)
                            {
                                if (_canSelectScenery)
                                {
                                    // Scenery whose CAD file matches the assembly manager's
                                    // current one stays unselectable; other scenery gets a
                                    // component instance ensured on the scenery's transform.
                                    if (scenery.CadFile != XR.Assembly.AssemblyManager.Instance.CadFile)
                                    {
                                        instance = BaseComponentInstance.EnsureComponentInstance(focusedObject, scenery.transform);
                                    }
                                    else
                                    {
                                        instance = null;
                                    }
                                }
                                else
                                {
                                    instance = null;
                                    ApplicationManager.Instance.PointerTooltip.ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, "Scenery cannot be selected.", true);
                                }
                            }
                            else
                            {
                                // Non-scenery: the nearest ComponentInstance up the hierarchy, or
                                // null.
                                instance = focusedObject.GetComponentInParent<ComponentInstance>();
                            }
                            if (instance != null)
                            {
                                layoutData = _compManager.GetLayoutData(instance.gameObject);

                                if (layoutData != null)
                                {
                                    if (layoutData.Type == ComponentType.Movable)
                                    {
                                        instance.ShowBoundingBox(_highlightMaterialInstance);
                                    }
                                    else
                                    {
                                        ApplicationManager.Instance.PointerTooltip.ShowTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close, instance.CadFile.Name + " - " + layoutData.Type, true);
                                    }
                                }
                                else
                                {
                                    ApplicationManager.Instance.PointerTooltip.HideTooltip(GazeRayTooltipHandler.GazeRayTooltipType.Close);
                                }
                            }
                        }
                        else
                        {
                            // Clearing instance means the next change has no box to hide.
                            instance = null;
                        }
                        previousFocusedObject = focusedObject;
                    }
                }
                yield return null;
            } while (_hasEvents);
        }

        private void StopSelecting()
        {
            if (_isSelecting)
            {
                _isSelecting = false;
            }
        }

        /// <summary>
        /// Start, EnableSelection and the hover loop all call this, so whichever runs first makes
        /// the one copy.
        /// </summary>
        private void EnsureHighlightMaterialInstance()
        {
            if (_highlightMaterialInstance == null)
            {
                _highlightMaterialInstance = Instantiate(highlightMaterial);
            }
        }

        private void OnDestroy()
        {
            if (_hasEvents)
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= _selectAction;
            }
        }

        private void Start()
        {
            _gestureManager = GestureManager.Instance;
            _compManager = BaseComponentManagerBase.Instance;
            _pointerRayHandler = GazeManager.Instance.PointerRay;
            EnsureHighlightMaterialInstance();
        }
    }
}
