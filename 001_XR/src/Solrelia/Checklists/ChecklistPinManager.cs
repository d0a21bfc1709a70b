using System.Collections.Generic;
using Solrelia.OpenXR;
using UnityEngine;
using XR.Assembly;

namespace Solrelia.Checklists
{
    /// <summary>
    /// Shows a pin at the place of each step of the open checklist, coloured for the step's status
    /// and parented to the model root so it moves with the model. In placement mode the host's
    /// trigger puts the current step's pin where the pointer meets the model.
    /// </summary>
    public class ChecklistPinManager : MonoBehaviour
    {
        [SerializeField] private GameObject _pinPrefab = null;
        [Tooltip("Scale of the current step's pin relative to the others")]
        [SerializeField] private float _currentStepPinScale = 1.5f;

        private readonly Dictionary<ChecklistStep, GameObject> _pins = new Dictionary<ChecklistStep, GameObject>();
        private ChecklistsManager _checklistsManager;
        private ChecklistStep _currentStep;
        private bool _pinsActive;
        private bool _placementModeActive;
        private bool _hasInitialised;

        private void Start()
        {
            Initialise();
        }

        private void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            _checklistsManager = ChecklistsManager.Instance;
            _checklistsManager.CurrentStepChanged += OnCurrentStepChanged;
            _checklistsManager.StepEdited += OnStepsChanged;
            _checklistsManager.StepAdded += OnStepsChanged;
            _checklistsManager.StepRemoved += RefreshPins;
            _checklistsManager.InterfaceStateChanged += OnInterfaceStateChanged;
            _hasInitialised = true;
        }

        private void OnDestroy()
        {
            SetPlacementModeActive(false);

            if (_checklistsManager != null)
            {
                _checklistsManager.CurrentStepChanged -= OnCurrentStepChanged;
                _checklistsManager.StepEdited -= OnStepsChanged;
                _checklistsManager.StepAdded -= OnStepsChanged;
                _checklistsManager.StepRemoved -= RefreshPins;
                _checklistsManager.InterfaceStateChanged -= OnInterfaceStateChanged;
            }
        }

        /// <summary>
        /// Shows or hides every pin; pins exist only while a checklist is open.
        /// </summary>
        public void SetPinActiveStates(bool active)
        {
            Initialise();
            _pinsActive = active;
            RefreshPins();
        }

        /// <summary>
        /// Starts or ends placement of the current step's pin with the primary trigger.
        /// </summary>
        public void SetPlacementModeActive(bool active)
        {
            if (active == _placementModeActive || GestureManager.Instance == null)
            {
                return;
            }

            Initialise();
            _placementModeActive = active;

            if (active)
            {
                GestureManager.Instance.PrimaryControllerGestureHandler.TriggerPressed += PlaceCurrentStepPin;
            }
            else
            {
                GestureManager.Instance.PrimaryControllerGestureHandler.TriggerPressed -= PlaceCurrentStepPin;
            }
        }

        /// <summary>
        /// Only the host places pins, and only on the model, not through UI; the pin faces out of
        /// the surface hit. The step stores the pose relative to the model root.
        /// </summary>
        private void PlaceCurrentStepPin()
        {
            GazeRayHandler pointerRay = GazeManager.Instance.PointerRay;

            if (_currentStep == null || !_checklistsManager.IsHost)
            {
                return;
            }

            Transform modelRoot = GetModelRoot();
            if (pointerRay.IsOnUI || !pointerRay.IsOnHologram || modelRoot == null)
            {
                AudioFeedbackManager.Instance.Fail(pointerRay.Position);
                return;
            }

            Vector3 normal = pointerRay.Normal.sqrMagnitude > 0f ? pointerRay.Normal : -pointerRay.GazeDirection;
            Quaternion worldRotation = Quaternion.LookRotation(normal, Vector3.up);

            Vector3 localPosition = modelRoot.InverseTransformPoint(pointerRay.Position);
            Quaternion localRotation = Quaternion.Inverse(modelRoot.rotation) * worldRotation;

            _currentStep.SetPinTransform(localPosition, localRotation);
            AudioFeedbackManager.Instance.Tap(pointerRay.Position);
        }

        private void OnCurrentStepChanged(ChecklistStep currentStep)
        {
            _currentStep = currentStep;
            RefreshPins();
        }

        private void OnStepsChanged(ChecklistStep step)
        {
            RefreshPins();
        }

        private void OnInterfaceStateChanged(ChecklistInterfaceState state)
        {
            // Outside a step there is no current step to place a pin for.
            if (state != ChecklistInterfaceState.StepDetails)
            {
                _currentStep = null;
            }

            RefreshPins();
        }

        /// <summary>
        /// Brings the pins in line with the open checklist: pins of steps that are gone are
        /// destroyed, the others are created or moved and coloured.
        /// </summary>
        private void RefreshPins()
        {
            Checklist checklist = _checklistsManager != null ? _checklistsManager.CurrentChecklist : null;
            Transform modelRoot = GetModelRoot();

            List<ChecklistStep> stalePins = new List<ChecklistStep>();
            foreach (ChecklistStep pinnedStep in _pins.Keys)
            {
                if (checklist == null || !checklist.Steps.Contains(pinnedStep) || !pinnedStep.HasPinDefinition())
                {
                    stalePins.Add(pinnedStep);
                }
            }

            foreach (ChecklistStep stalePin in stalePins)
            {
                if (_pins[stalePin] != null)
                {
                    Destroy(_pins[stalePin]);
                }
                _pins.Remove(stalePin);
            }

            if (checklist == null || modelRoot == null || _pinPrefab == null)
            {
                return;
            }

            foreach (ChecklistStep step in checklist.Steps)
            {
                if (!step.HasPinDefinition())
                {
                    continue;
                }

                if (!_pins.TryGetValue(step, out GameObject pin) || pin == null)
                {
                    pin = Instantiate(_pinPrefab, modelRoot);
                    _pins[step] = pin;
                }

                pin.name = "ChecklistPin-" + (step.StepIndex + 1);
                pin.transform.localPosition = step.GetPinPosition();
                pin.transform.localRotation = step.GetPinRotation();
                pin.transform.localScale = Vector3.one * (step == _currentStep ? _currentStepPinScale : 1f);
                SetPinColour(pin, _checklistsManager.GetStepIndicatorSettings(step.StepStatus).Color);
                pin.SetActive(_pinsActive);
            }
        }

        private void SetPinColour(GameObject pin, Color colour)
        {
            foreach (Renderer pinRenderer in pin.GetComponentsInChildren<Renderer>(true))
            {
                pinRenderer.material.color = colour;
            }
        }

        private Transform GetModelRoot()
        {
            return AssemblyManager.Instance != null && AssemblyManager.Instance.Root != null ? AssemblyManager.Instance.Root.transform : null;
        }
    }
}
