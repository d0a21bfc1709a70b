/*
 * Lets the user link CAD model parts to the current checklist step by pointing at them and
 * pressing the primary controller trigger, and keeps outline highlights on that step's linked
 * parts, coloured by the step's status. Initialise runs from Start or from
 * SetPartSelectModeActive, whichever comes first. It caches the singleton managers and subscribes
 * to three ChecklistsManager events, and those events rebuild the highlights. _currentStep is set
 * only when the current step changes. SelectPart adds the pointed part to that step's LinkedParts
 * or removes it. _currentActiveHighlights records every outline this class has added so it can
 * remove or recolour them later. Parts under a SceneryAssembly are refused with failure audio.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Solrelia.OpenXR;
using XR.Assembly;
using XR.ProductStructure;
using Solrelia.Checklists;
using XR.UI;
using XR.General;
using XR.ProductionLayout;



namespace Solrelia.Checklists
{
    public class ChecklistPartSelectManager : MonoBehaviour
    {

        #region External Variables

        /// <summary>
        /// Cached once by Initialise, and null until Start or SetPartSelectModeActive has run.
        /// </summary>
        ChecklistsManager _checklistsManager;
        GestureManager _gestureManager;
        GazeRayHandler _pointerRayHandler;
        BaseAudioFeedbackManager _audioFeedback;
        /// <summary>
        /// The step whose linked parts are picked and highlighted. Only OnCurrentStepChanged
        /// assigns it, so SelectPart does nothing until that event has delivered a non-null step.
        /// </summary>
        ChecklistStep _currentStep;
        /// <summary>
        /// Layer index looked up by name. NameToLayer returns -1 when no such layer exists, and
        /// then no focused object can match in SelectPart.
        /// </summary>
        int _cadModelLayer;

        /// <summary>
        /// Outlines this manager has added to ActiveOutlineEffects. Contains checks keep duplicates
        /// out, so each outline is removed once when highlights are rebuilt.
        /// </summary>
        [SerializeField]
        List<MeshNodeViewModel> _currentActiveHighlights = new List<MeshNodeViewModel>();

        /// <summary>
        /// Assigned inside Initialise, so it stays null until the component has initialised.
        /// </summary>
        public static ChecklistPartSelectManager Instance { get; private set; }

        bool _hasInitialised;
        bool _selectionActive;
        #endregion

        void Start()
        {
            Initialise();
        }

        #region Initialisation

        /// <summary>
        /// The _hasInitialised guard lets both Start and SetPartSelectModeActive call this without
        /// subscribing the event handlers twice.
        /// </summary>
        void Initialise()
        {
            if (!_hasInitialised)
            {
                Instance = this;

                _checklistsManager = ChecklistsManager.Instance;
                _gestureManager = GestureManager.Instance;
                _pointerRayHandler = GazeManager.Instance.PointerRay;
                _audioFeedback = AudioFeedbackManager.Instance;
                _checklistsManager.CurrentStepChanged += OnCurrentStepChanged;
                _checklistsManager.StepEdited += OnStepEdited;
                _checklistsManager.InterfaceStateChanged += OnCurrentModeStateChanged;
                _cadModelLayer = LayerMask.NameToLayer("CADModel");
                _hasInitialised = true;
            }

        }

        /// <summary>
        /// Detaches the three handlers added in Initialise, so ChecklistsManager no longer calls
        /// into a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            _checklistsManager.CurrentStepChanged -= OnCurrentStepChanged;
            _checklistsManager.StepEdited -= OnStepEdited;
            _checklistsManager.InterfaceStateChanged -= OnCurrentModeStateChanged;
        }

        #endregion

        #region Part Select

        /// <summary>
        /// Each true call adds SelectPart to the trigger event once more, so calls must alternate
        /// true and false; two true calls would make one press toggle the part twice.
        /// </summary>
        public void SetPartSelectModeActive(bool isActive)
        {
            // Makes sure _gestureManager is set, even when this runs before Start.
            Initialise();

            _selectionActive = isActive;

            if (isActive)
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += SelectPart;
            }
            else
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= SelectPart;
            }
        }

        void SelectPart()
        {

            if (_currentStep != null)
            {

                // Acts only when the ray hits a hologram, is not over UI, and the hit object
                // itself is on the CAD model layer; otherwise the press is ignored with no audio.
                if (!_pointerRayHandler.IsOnUI && _pointerRayHandler.IsOnHologram && _pointerRayHandler.FocusedObject.layer == _cadModelLayer)
                {
                    Vector3 position = _pointerRayHandler.Position;
                    //use the highlight manager and colour based on current state
                    GameObject focusedObject = _pointerRayHandler.FocusedObject;
                    MeshNodeViewModel outline = focusedObject.GetComponentInParent<MeshNodeViewModel>();
                    SceneryAssembly scenary = focusedObject.GetComponentInParent< SceneryAssembly>();


                    // A hit with an outline and no scenery parent gets linked or unlinked. A
                    // scenery hit plays the failure sound. A hit with neither is ignored silently.
                    if (outline != null && scenary == null)
                    {
                        //make sure instance available
                        ComponentInstance instance = AddComponentInstanceToPart(outline.gameObject);
                        // Null means no ComponentInstance sits above the outline, so nothing is
                        // linked and no sound plays.
                        if (instance == null)
                        {
                            return;
                        }
                        //by definition, instance is being opened as static model, so cannot include instance ID before saving
                        instance.AssignInstanceId(null);

                        //check if already in list
                        if (_currentStep.LinkedParts.Contains(instance))
                        {
                            // Pressing on an already linked part unlinks it, so repeated presses
                            // toggle the part in and out of the step.
                            RemovePartFromStep(outline, instance);
                        }
                        else
                        {
                            AddPartToStep(outline, instance);
                        }

                        _audioFeedback.Tap(_pointerRayHandler.Position);


                    }
                    else if(scenary != null)
                    {
                        _audioFeedback.Fail(_pointerRayHandler.Position);
                    }
                }
            }
        }

        /// <summary>
        /// Links the instance to the step, outlines the part in the colour for the step's status,
        /// and records the outline once in _currentActiveHighlights.
        /// </summary>
        void AddPartToStep(MeshNodeViewModel part, ComponentInstance instance)
        {
            if (_currentStep != null)
            {
                _currentStep.AddLinkedPart(instance);
            }

            ActiveOutlineEffects.Add(part, false);
            ActiveOutlineEffects.UpdateColour(part, GetHighlightColourFromStatus(_currentStep.StepStatus));

            if (!_currentActiveHighlights.Contains(part))
            {
                _currentActiveHighlights.Add(part);
            }
        }

        /// <summary>
        /// Mirror of AddPartToStep: unlinks the instance, removes the outline and stops tracking
        /// it.
        /// </summary>
        void RemovePartFromStep(MeshNodeViewModel part, ComponentInstance instance)
        {
            if (_currentStep != null)
            {
                _currentStep.RemoveLinkedPart(instance);

            }
            ActiveOutlineEffects.Remove(part, false);

            if (_currentActiveHighlights.Contains(part))
            {
                _currentActiveHighlights.Remove(part);

            }
        }
        
        /// <summary>
        /// SelectPart calls this only when no SceneryAssembly is above the hit. In that case the
        /// else branch runs and returns the nearest ComponentInstance parent of the outline object,
        /// or null.
        /// </summary>
        ComponentInstance AddComponentInstanceToPart(GameObject focusedObject)
        {
            SceneryAssembly scenery = focusedObject.GetComponentInParent<SceneryAssembly>();
            if (scenery != null)  // New instance support
            {
                return BaseComponentInstance.EnsureComponentInstance(focusedObject, scenery.transform);
            }
            else
            {
                //  May return an orphaned instance, null if not above a component instance.
                ComponentInstance instance = focusedObject.GetComponentInParent<ComponentInstance>();
                return instance;
            }
        }

        /// <summary>
        /// First clears every tracked outline, whatever step it came from. If active is true, it
        /// then adds back one outline for each linked part that has a MeshNodeVM. If active is
        /// false, it also removes the outlines of this step's parts, including ones that were not
        /// tracked.
        /// </summary>
        void SetAllPartHighlightsActiveForStep(ChecklistStep step, bool active)
        {
            if (step != null)
            {
                // Prunes the step's list before the loop below reads MeshNodeVM from each entry.
                step.RemoveNullParts();
            }

            if (_currentActiveHighlights.Count > 0)
            {
                foreach (MeshNodeViewModel outline in _currentActiveHighlights)
                {
                    ActiveOutlineEffects.Remove(outline, false);
                }
            }

            // After this the list holds only outlines that this call adds back, so stale
            // highlights from an earlier step cannot survive.
            _currentActiveHighlights.Clear();



            if (step != null && step.LinkedParts != null)
            {
                foreach (ComponentInstance part in step.LinkedParts)
                {
                    if (part.MeshNodeVM != null)
                    {
                        if (active)
                        {
                            ActiveOutlineEffects.Add(part.MeshNodeVM, false);
                            if (!_currentActiveHighlights.Contains(part.MeshNodeVM))
                            {
                                _currentActiveHighlights.Add(part.MeshNodeVM);
                            }
                        }
                        else
                        {
                            ActiveOutlineEffects.Remove(part.MeshNodeVM, false);
                            if (_currentActiveHighlights.Contains(part.MeshNodeVM))
                            {
                                _currentActiveHighlights.Remove(part.MeshNodeVM);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region External Registrations

        /// <summary>
        /// Turns off the old step's highlights, switches steps, then highlights and colours the new
        /// one. A null new step clears all outlines; the recolour loop then has nothing to visit,
        /// so it never reads the null step's status.
        /// </summary>
        void OnCurrentStepChanged(ChecklistStep currentStep)
        {
            if (_currentStep != null)
            {
                SetAllPartHighlightsActiveForStep(_currentStep, false);
            }

            _currentStep = currentStep;


            SetAllPartHighlightsActiveForStep(_currentStep, true);
            SetCurrentHighlightsColourFromStatus();
        }

        /// <summary>
        /// Edits to other steps are ignored. For the current step, the full rebuild picks up parts
        /// that were linked or unlinked by the edit.
        /// </summary>
        void OnStepEdited(ChecklistStep editedStep)
        {
            if (editedStep == _currentStep)
            {
                SetAllPartHighlightsActiveForStep(_currentStep, true);
                SetCurrentHighlightsColourFromStatus();
            }
        }

        /// <summary>
        /// Only the overview state is handled. It hides the current step's outlines but keeps
        /// _currentStep, so they come back on the next step change or edit.
        /// </summary>
        void OnCurrentModeStateChanged(ChecklistInterfaceState state)
        {
            switch (state)
            {
                case ChecklistInterfaceState.ChecklistOverview:
                    if (_currentStep != null)
                    {
                        SetAllPartHighlightsActiveForStep(_currentStep, false);
                    }

                    break;

            }
        }

        /// <summary>
        /// Unlinks the removed model from the current step only; its outline stays tracked until
        /// the next rebuild.
        /// </summary>
        public void OnLayoutsModelRemoved(ComponentInstance component)
        {

            if (_currentStep != null)
            {
                _currentStep.RemoveLinkedPart(component);
            }

        }

        #endregion

        #region Highlight Colours

        /// <summary>
        /// Recolours every tracked outline from the current step's status; an empty list makes this
        /// a no-op.
        /// </summary>
        public void SetCurrentHighlightsColourFromStatus()
        {
            foreach (MeshNodeViewModel highlight in _currentActiveHighlights)
            {
                ActiveOutlineEffects.UpdateColour(highlight, GetHighlightColourFromStatus(_currentStep.StepStatus));
            }
        }

        /// <summary>
        /// Undefined maps to magenta. Any other status uses the indicator colour from the checklist
        /// settings, looked up with _currentStep's status, which is the same value every caller
        /// here passes in.
        /// </summary>
        Color GetHighlightColourFromStatus(StepStatus status)
        {
            if (status == StepStatus.Undefined)
            {
                return Color.magenta;
            }
            else
            {
                return _checklistsManager.GetStepIndicatorSettings(_currentStep.StepStatus).Color;
            }
        }




        #endregion

    }
}
