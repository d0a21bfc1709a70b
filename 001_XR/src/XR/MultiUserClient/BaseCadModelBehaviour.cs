/*
 * Keeps a CAD model container's local pose in sync across a session and loads the model for an
 * experience. The hosting client, when it has authority, samples the container every sixth frame
 * and sends position, Euler rotation and uniform scale through the network behaviour, but only
 * when one of them has changed. Other clients receive targets through SetTransform and ease the
 * container toward them on each Update. Loading runs as a coroutine that checks the experience
 * license, parses the GUIDs, starts the model load and the experience, and then requests session
 * state. Initialise must supply the container before Update does anything, and Awake must find the
 * network behaviour on the same GameObject.
 */
namespace XR.MultiUserClient
{
    using System.Collections;
    using System.Collections.Generic;
    using External;
    using General;
    using UnityEngine;
    using XRServer;

    public class BaseCadModelBehaviour : MonoBehaviour, ICADModel
    {
        /// <summary>
        /// Sampling interval in frames. Because the countdown starts at 1, the first hosting Update
        /// samples at once, and later samples come on every sixth frame.
        /// </summary>
        private const int UPDATE_FRAMES = 6;

        private CADModelNetworkBehaviour _modelNetworkBehaviour;
        private int _updateFrame = 1;
        /// <summary>
        /// SmoothDamp velocities are passed by ref and must persist between frames for the easing
        /// to stay continuous.
        /// </summary>
        private Vector3 _positionVel = Vector3.zero;
        private Vector3 _scaleVel = Vector3.zero;
        /// <summary>
        /// These are compared with exact equality, so any change at all, however small, triggers a
        /// send on the next sample.
        /// </summary>
        private Vector3 _lastPositionSent = Vector3.zero;
        private Vector3 _lastRotationSent = Vector3.zero;
        private float _lastScaleSent;

        /// <summary>
        /// Targets that non-hosting clients ease toward. Scale stays at 1 on every axis until
        /// SetTransform writes it.
        /// </summary>
        protected Transform _modelContainer;
        protected Quaternion _rotation = Quaternion.identity;
        protected Vector3 _position;
        protected Vector3 _scale = new Vector3(1.0f, 1.0f, 1.0f);

        public string SelectedComponent => _modelNetworkBehaviour.SelectedComponent;
        public bool IsHosting { get; set; }

        /// <summary>
        /// Seeds the position and rotation targets from the container's current pose, so a
        /// non-hosting client holds still instead of easing toward the origin before the first
        /// SetTransform arrives.
        /// </summary>
        public void Initialise(Transform modelContainer)
        {
            _modelContainer = modelContainer;
            _position = _modelContainer.localPosition;
            _rotation = _modelContainer.localRotation;
        }

        public void SelectComponent(string instanceName)
        {
            _modelNetworkBehaviour.ComponentSelectServerRpc(instanceName);
        }

        /// <summary>
        /// Clears the loaded flag and converts the XRServer experience type to the local enum, then
        /// runs the licensed load as a coroutine.
        /// </summary>
        public void LoadModel(ExperienceType expType, string[] additionalExperienceIds, string modelId, string expId, bool useLayoutHeightOffset)
        {
            ApplicationManager.Instance.SetEverythingLoaded(false);
            StartCoroutine(LoadModelIfLicensed(expType.FromXRServerType(), additionalExperienceIds, modelId, expId, useLayoutHeightOffset));
        }

        private IEnumerator LoadModelIfLicensed(EMainExperienceType expType, string[] additionalExperienceIds, string modelID, string expId, bool useLayoutHeightOffset)
        {
            // An experience type of None skips the license check entirely.
            if (expType != EMainExperienceType.None)
            {
                Debug.Log($"[CadModel] checking out license for {expType}...");
                // Waits for the license coroutine to finish before IsValid is read.
                yield return StartCoroutine(BaseLicensingManager.Instance.CheckFeatureLicenseByExperience(expType));

                if (!BaseLicensingManager.Instance.IsValid)
                {
                    // The error panel gets ExitSession as its callback, and the yield break
                    // ensures that no model is loaded.
                    MultiUserManager.Instance.ShowErrorPanelMessage("Experience License Check", BaseLicensingManager.Instance.Error, false, MultiUserManager.Instance.ExitSession);
                    yield break;
                }

                Debug.Log($"[CadModel] ...got license - loading model {modelID}...");
            }

            List<System.Guid> convertedAdditionalExpStrings = new List<System.Guid>();
            // A null or empty array gives an empty list. A malformed id makes the Guid constructor
            // throw FormatException, which ends the coroutine before any load starts.
            if (additionalExperienceIds != null && additionalExperienceIds.Length > 0)
            {
                for (int i = 0; i < additionalExperienceIds.Length; i++)
                {
                    convertedAdditionalExpStrings.Add(new System.Guid(additionalExperienceIds[i]));
                }
            }

            LoadModel(modelID, convertedAdditionalExpStrings);

            if (BaseNetworkClientMain.Instance.ExperienceBehaviour != null)
            {
                BaseNetworkClientMain.Instance.ExperienceBehaviour.StartExperience(expType, expId, useLayoutHeightOffset);
            }
            else
            {
                System.Console.WriteLine("[CadModel] LoadModelIfLicensed: NetworkClientMain.Instance.ExperienceBehaviour is null");
            }

            // The Layout experience requests state without component states.
            bool getComponentStates = expType != EMainExperienceType.Layout;

            // State is requested only when a model id was given.
            if (BaseNetworkClientMain.Instance != null && !string.IsNullOrEmpty(modelID))
            {
                BaseNetworkClientMain.Instance.RequestState(getComponentStates);
            }

            yield return null;
        }

        /// <summary>
        /// When modelId is empty, this only clears the loaded flag.
        /// </summary>
        private void LoadModel(string modelId, List<System.Guid> additiveExperience)
        {
            ApplicationManager.Instance.SetEverythingLoaded(false);

            if (!string.IsNullOrEmpty(modelId))
            {
                System.Guid modelGuid = new System.Guid(modelId);
                StartCoroutine(MultiUserManager.Instance.LoadModel(modelGuid, additiveExperience));
            }
        }

        /// <summary>
        /// The update is ignored on the authoritative object, because that object is the source of
        /// the transform. The single scale value is applied to all three axes.
        /// </summary>
        public void SetTransform(Vector3 position, Vector3 rotation, float scale)
        {
            if (!gameObject.HasAuthority())
            {
                _position = position;
                _rotation = Quaternion.Euler(rotation);
                _scale.x = scale;
                _scale.y = scale;
                _scale.z = scale;
            }
        }

        public void RefreshTransform()
        {
            _modelNetworkBehaviour.RefreshTransform();
        }

        public void ComponentHidden(string instanceName)
        {
            ApplicationManager.Instance.ComponentHidden(instanceName);
        }

        public void ComponentShown(string instanceName)
        {
            ApplicationManager.Instance.ComponentShown(instanceName);
        }

        public void ComponentAllShown()
        {
            ApplicationManager.Instance.ComponentAllShown();
        }

        public void ComponentSelected(string instanceName)
        {
            ApplicationManager.Instance.ComponentSelected(instanceName);
        }

        /// <summary>
        /// Subclasses can override this to change how scale is applied. The base version eases
        /// toward the target only while the scale is still off by more than the threshold.
        /// </summary>
        protected virtual void UpdateScale(bool isScaling, bool hasTransformChanged)
        {
            if (isScaling)
            {
                // Uses a smooth time of 0.1 seconds.
                _modelContainer.localScale = Vector3.SmoothDamp(_modelContainer.localScale, _scale, ref _scaleVel, 0.1f);
            }
        }

        private void Awake()
        {
            _modelNetworkBehaviour = GetComponent<CADModelNetworkBehaviour>();
        }

        private void Update()
        {
            // Disabling the component stops Update until something enables it again.
            if (!BaseNetworkClientMain.Instance.IsConnected)
            {
                enabled = false;
                return;
            }

            if (_modelContainer == null)
            {
                return;
            }

            // Sending requires both hosting and authority. Every other client follows the received
            // targets.
            if(IsHosting && gameObject.HasAuthority())
            {
                if (--_updateFrame == 0)
                {
                    _updateFrame = UPDATE_FRAMES;

                    Vector3 position = _modelContainer.localPosition;
                    Vector3 rotation = _modelContainer.localEulerAngles;
                    // Only the x component is read, because scale is sent as a single uniform
                    // value.
                    float scale = _modelContainer.localScale.x;

                    if(position != _lastPositionSent || rotation != _lastRotationSent || scale != _lastScaleSent)
                    {
                        _lastPositionSent = position;
                        _lastRotationSent = rotation;
                        _lastScaleSent = scale;

                        _modelNetworkBehaviour.SetTransformServerRpc(position, rotation, scale);
                    }
                }
            }
            else
            {
                // This is measured before the easing step, so it reflects whether the container
                // was off target at the start of the frame.
                bool hasTransformChanged = _modelContainer.localPosition != _position || _modelContainer.localRotation != _rotation || _modelContainer.localScale != _scale;
                // The rotation Lerp factor is deltaTime × 20. At 60 fps that is about 0.33, so
                // roughly a third of the remaining angle is closed each frame.
                _modelContainer.SetLocalPositionAndRotation(Vector3.SmoothDamp(_modelContainer.localPosition, _position, ref _positionVel, 0.1f), Quaternion.Lerp(_modelContainer.localRotation, _rotation, Time.deltaTime * 20.0f));
                // Scaling counts as in progress while the x scale differs from the target by more
                // than 0.001.
                UpdateScale(Mathf.Abs(_modelContainer.localScale.x - _scale.x) > 0.001f, hasTransformChanged);
            }
        }
    }
}
