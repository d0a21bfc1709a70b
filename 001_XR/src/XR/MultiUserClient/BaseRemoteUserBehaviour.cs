using System;
using System.Collections;
using System.Collections.Generic;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using XR.Avatar;
using XR.External;
using XR.General;
using XR.Measurement;
using XR.ProductionLayout;
using XRServer;

namespace XR.MultiUserClient
{
    /// <summary>
    /// This object represents a remote user's avatar in the same session/room
    /// </summary>
    public abstract class BaseRemoteUserBehaviour : MonoBehaviour
    {
        #region Serialised Fields

        [Header("Name Badge Elements")]
        [SerializeField]
        private TextMeshProUGUI avatarName;
        [SerializeField]
        private GameObject hostText;
        [SerializeField]
        private Image devicePlatformImage;
        [SerializeField]
        protected Image backingPanelImage;
        [SerializeField]
        private GameObject _hostIndicatorImage;

        [Header("Avatar Transforms")] 
        [SerializeField] 
        private Transform avatarContainer;
        [SerializeField]
        private Transform neckJoint;
        [SerializeField]
        private Transform torsoContainer;
        
        [Header("Avatar Prefabs")]
        [SerializeField]
        private AvatarOptions maleOptions;
        [SerializeField]
        private AvatarOptions femaleOptions;

        [Header("Pointer")]
        [SerializeField]
        private Transform pointerTransform;
        [SerializeField]
        private Transform pointer;
        [SerializeField]
        private Transform cursor;
        [SerializeField]
        private Transform pointerStart;
        [SerializeField]
        private Transform pointerEnd;

        [Header("Pointer MeshRenderers")]
        [SerializeField]
        private MeshRenderer pointerRenderer;
        [SerializeField]
        private MeshRenderer cursorRenderer;
        [SerializeField]
        private MeshRenderer pointerStartRenderer;
        [SerializeField]
        private MeshRenderer pointerEndRenderer;

        [Header("Controllers")]
        [SerializeField]
        private Transform[] _controllerPlaceholders;
        [SerializeField]
        private GameObject[] _oculusControllers;
        [SerializeField]
        private GameObject[] _viveControllers;
        [SerializeField]
        private GameObject[] _indexcontrollers;
        [SerializeField]
        private GameObject[] _mrControllers;
        [SerializeField]
        private GameObject[] _focus3Controllers;
        [SerializeField]
        private MeshRenderer[] _capsuleControllers;

        [Header("Host Indicator Colours")] 
        [SerializeField] 
        private Color passiveUserColor = Color.black;
        [SerializeField]
        private Color hostUserColor = Color.cyan;

        #endregion

        #region Private Fields

        // The transform responsible for the body of  where the remote user is in the headset
        private AvatarData _avatarData;
        /// <summary>
        /// Set in Start to this object's parent; Update moves that parent toward the received head
        /// pose, not this object.
        /// </summary>
        private Transform _networkTransform;

        // The position and rotation of the head
        private Vector3 _position;
        private Quaternion _rotation;

        // Velocities for damping
        private Vector3 _positionVel = Vector3.zero;

        // Name badge variables
        protected Sprite _devicePlatformSprite;
        protected RectTransform _nameBadgeRectTransform;

        // Pointer variables
        private string _sharedAnchorId;
        private bool _fullPointer = false;
        private bool _pointerVisible;
        private Vector3 _pointerPosition;
        private Quaternion _pointerRotation;
        private float _pointerLength;

        private Vector3 _pointerPositionVel = Vector3.zero;
        /// <summary>
        /// Holds half the pointer length on Z, so the beam's centre sits midway and the beam spans
        /// from the pointer origin out to the full length.
        /// </summary>
        private Vector3 _pointerOffset = Vector3.zero;
        /// <summary>
        /// X and Y set the beam thickness; Z is replaced by the pointer length whenever the beam is
        /// sized.
        /// </summary>
        private Vector3 _pointerScale = new Vector3(0.002f, 0.002f, 0);
        private Vector3 _cursorPosition = Vector3.zero;

        private Material _pointerMaterial;
        private GameObject _pointerPin;
        /// <summary>
        /// Keyed by the index sent with CreatePointerPin; a second pin with the same index is
        /// refused, and entries leave only through DeletePointerPin or DeleteAllPins.
        /// </summary>
        protected readonly Dictionary<int, GameObject> _pointerPinDictionary = new Dictionary<int, GameObject>();

        // Local variables
        private bool _isHost;
        private bool _avatarVisbility;

        // Controller variables
        private Vector3 _primaryControllerPosition = Vector3.zero;
        private Vector3 _secondaryControllerPosition = Vector3.zero;

        private Vector3 _primaryControllerVelocity = Vector3.zero;
        private Vector3 _secondaryControllerVelocity = Vector3.zero;

        private Quaternion _primaryControllerRotation = Quaternion.identity;
        private Quaternion _secondaryControllerRotation = Quaternion.identity;

        #endregion

        #region Properties

        public string UserName => avatarName.text;
        public string SharedAnchorId => _sharedAnchorId;
        public Sprite DevicePlatformSprite => _devicePlatformSprite;
        public bool IsRemoteUserHost => _isHost;
        protected abstract ulong NetworkId { get; }

        #endregion

        #region Events

        public Action<bool> HostStatusChanged;
        public Action<bool> AvatarVisibilityChanged;

        #endregion
        
        #region Public Methods

        /// <summary>
        /// Sets the position and rotation a remote user avatar should match
        /// </summary>
        /// <param name="position">The given position</param>
        /// <param name="rotation">The given rotation</param>
        public void SetTargetTransform(Vector3 position, Vector3 rotation)
        {
            // Only stores the target, with the rotation given as Euler degrees; Update eases
            // toward it, so the pose is reached over several frames rather than snapping.
            _position = position;
            _rotation = Quaternion.Euler(rotation);
        }

        /// <summary>
        /// Sets the remote users identifying properties based on avatar data 
        /// </summary>
        /// <param name="data">The avatar data relating to the remote used</param>
        public virtual void SetUserData(AvatarData data)
        {
            _avatarData = data;
            avatarName.text = data.userName;

            // Modify avatar options and place parts into right hierarchy slots.
            AvatarOptions options = data.isMale ? maleOptions : femaleOptions;
            GameObject avatarGo = avatarContainer.gameObject;
            // Passing false keeps the neck joint's local pose, so it sits at the same local offset
            // under the avatar container.
            neckJoint.SetParent(avatarGo.transform, false);
            GameObject torsoGo = Instantiate(options.torso, torsoContainer);
            
            AvatarNeckTracking tracking = torsoGo.GetComponent<AvatarNeckTracking>();
            // Points neck tracking at this object's parent, which is the transform that Update
            // moves.
            tracking.AvatarParent = transform.parent;

            // Only HMD and Glasses change the eyewear models; any other eyewear value leaves the
            // torso prefab's models as they are.
            if(data.eyewear == AvatarEyewear.HMD)
            {
                tracking.ViveModel.SetActive(data.devicePlatform == DevicePlatform.Vive);
                tracking.IndexModel.SetActive(data.devicePlatform == DevicePlatform.Index);
                // WindowsMR and HTC Focus 3 users share the Oculus headset model; only the
                // controller sets below tell these platforms apart.
                tracking.OculusModel.SetActive(data.devicePlatform == DevicePlatform.Oculus
                                                      || data.devicePlatform == DevicePlatform.WindowsMR
                                                      || data.devicePlatform == DevicePlatform.HTCFocus3);
                tracking.HololensModel.SetActive(data.devicePlatform == DevicePlatform.HoloLens
                                                        || data.devicePlatform == DevicePlatform.HoloLens2);
            }
            else if(data.eyewear == AvatarEyewear.Glasses)
            {
                tracking.GlassesModel.SetActive(true);
            }

            // Capsule controllers are only shown for platforms without a dedicated controller model
            foreach (MeshRenderer rend in _capsuleControllers)
            {
                // For example, a HoloLens or None platform gets capsules, while a Vive user gets
                // no capsules and the Vive controller set below.
                rend.enabled = data.devicePlatform != DevicePlatform.Index
                               && data.devicePlatform != DevicePlatform.Vive
                               && data.devicePlatform != DevicePlatform.Oculus
                               && data.devicePlatform != DevicePlatform.WindowsMR
                               && data.devicePlatform != DevicePlatform.HTCFocus3;
            }

            // Show devices in line with user's device
            foreach (GameObject con in _viveControllers)
            {
                con.SetActive(data.devicePlatform == DevicePlatform.Vive);
            }
            
            foreach (GameObject con in _oculusControllers)
            {
                con.SetActive(data.devicePlatform == DevicePlatform.Oculus);
            }

            foreach (GameObject con in _mrControllers)
            {
                con.SetActive(data.devicePlatform == DevicePlatform.WindowsMR);
            }

            foreach (GameObject con in _indexcontrollers)
            {
                con.SetActive(data.devicePlatform == DevicePlatform.Index);
            }

            foreach (GameObject con in _focus3Controllers)
            {
                con.SetActive(data.devicePlatform == DevicePlatform.HTCFocus3);
            }

            SkinnedMeshRenderer rend1 = torsoGo.GetComponentInChildren<SkinnedMeshRenderer>();
            Material sharedMat = new Material(rend1.materials[0]);
            sharedMat.SetColor("_Color", data.colour);
            rend1.materials[0] = sharedMat;
            rend1.materials[0].color = data.colour;

            // Pointer
            if (_pointerMaterial == null)
            {
                // Created here when SetUserData runs before Start; Start's own null check then
                // keeps this tinted instance instead of replacing it.
                _pointerMaterial = Instantiate(MultiUserManager.Instance.GetPointerPinMaterial());
            }
            
            _pointerMaterial.color = data.colour;
            
            // The beam, the cursor and both end markers share this one instance, and pins created
            // later are given it too, so all of a user's pointer visuals carry their colour.
            pointerRenderer.material = _pointerMaterial;
            cursorRenderer.material = _pointerMaterial;
            pointerStartRenderer.material = _pointerMaterial;
            pointerEndRenderer.material = _pointerMaterial;
            
            // Set up platform image
            _devicePlatformSprite = BaseDeviceManager.Instance.GetDevicePlatformIcon(data.devicePlatform);
            devicePlatformImage.sprite = _devicePlatformSprite;
            
            // The icon object is only switched on here and is never switched off.
            if (data.devicePlatform != DevicePlatform.None)
            {
                devicePlatformImage.gameObject.SetActive(true);
            }
            
            // Deferred to the end of the frame so the badge is laid out with the new name text.
            UpdateNameBadgeLayout();
        }

        public void SetAnchorId(string id)
        {
            _sharedAnchorId = id;
        }
        
        /// <summary>
        /// Setting this user as a host/local host <br/>
        /// A host user can scale the size of the model
        /// Modify the name badge
        /// </summary>
        public void SetHostState(bool isHost)
        {
            
            // Set the name tag text
            _isHost = isHost;
            // Host names are drawn larger and bold and the backing panel takes hostUserColor,
            // which changes the badge size and is why the layout is rebuilt below.
            avatarName.fontSize = isHost ? 60 : 48;
            avatarName.fontStyle = isHost ? FontStyles.Bold : FontStyles.Normal;
            hostText.SetActive(isHost);

            backingPanelImage.color = isHost ? hostUserColor : passiveUserColor;
            _hostIndicatorImage.SetActive(isHost);

            // Ensure our layout is up to date
            UpdateNameBadgeLayout();

            // Listeners are told only after the badge is restyled, and they are called even when
            // the state did not change.
            HostStatusChanged?.Invoke(_isHost);
        }

        /// <summary>
        /// Set the state of the avatar - Will be called by network object
        /// </summary>
        public void SetAvatarState(bool isShowing)
        {
            _avatarVisbility = isShowing;
            // Hides only the avatar container; the controller placeholders and pointer were moved
            // under the XR origin in Start and are unaffected.
            avatarContainer.gameObject.SetActive(_avatarVisbility);
        }

        /// <summary>
        /// Set the position and rotation of the controllers - Will be called by network object
        /// </summary>
        /// <param name="pPosition">Primary contoller position</param>
        /// <param name="pRotation">Primary contoller rotation</param>
        /// <param name="sPosition">Secondary contoller position</param>
        /// <param name="sRotation">Secondary contoller rotation</param>
        public virtual void SetControllerTransform(Vector3 pPosition, Vector3 pRotation, Vector3 sPosition, Vector3 sRotation)
        {
            // The primary placeholder is switched on by the first controller update and is not
            // switched off again here.
            if (!_controllerPlaceholders[0].gameObject.activeInHierarchy)
            {
                _controllerPlaceholders[0].gameObject.SetActive(true);
            }

            // A zero secondary position means there is no second controller, so a
            // single-controller user who sends (0, 0, 0) keeps only one controller visible until a
            // non-zero position arrives.
            if (!_controllerPlaceholders[1].gameObject.activeInHierarchy && sPosition != Vector3.zero)
            {
                _controllerPlaceholders[1].gameObject.SetActive(true);
            }

            // As with the head pose, these values are targets that Update eases the placeholders
            // toward.
            _primaryControllerPosition = pPosition;
            _secondaryControllerPosition = sPosition;

            // Convert the euler angles to quaternions
            _primaryControllerRotation = Quaternion.Euler(pRotation);
            _secondaryControllerRotation = Quaternion.Euler(sRotation);
        }

        public virtual void SetPointerTransform(bool transmit, Vector3 position, Vector3 rotation, float length)
        {
            // Pose and length are stored on every call, and Update uses them while the pointer is
            // visible.
            _pointerLength = length;
            _pointerPosition = position;
            _pointerRotation = Quaternion.Euler(rotation);

            // On a change from hidden to shown, the pointer snaps to the new pose and is sized
            // before it appears, so it does not sweep in from its last pose. With length 2 the
            // beam gets scale (0.002, 0.002, 2) and local z offset 1.
            if (!_pointerVisible && transmit)
            {
                pointerTransform.SetLocalPositionAndRotation(_pointerPosition, _pointerRotation);
                _pointerScale.z = _pointerLength;
                _pointerOffset.z = _pointerLength / 2;
                pointer.localScale = _pointerScale;
                pointer.localPosition = _pointerOffset;
                pointerTransform.gameObject.SetActive(true);
            }

            // On a change from shown to hidden, the beam is sized to the last length and hidden;
            // calls with an unchanged state only store the values.
            if (_pointerVisible && !transmit)
            {
                _pointerScale.z = _pointerLength;
                _pointerOffset.z = _pointerLength / 2;
                pointer.localScale = _pointerScale;
                pointer.localPosition = _pointerOffset;
                pointerTransform.gameObject.SetActive(false);
            }

            // Updated last so that the two checks above compare the previous state with the new
            // one.
            _pointerVisible = transmit;
        }

        public virtual void CreatePointerPin(string meshName, int index, Vector3 position, Vector3 rotation,
            int componentInstanceID)
        {
            // A repeated index is refused with a warning and no pin is created, so the first pin
            // for that index stays until DeletePointerPin removes it.
            if (_pointerPinDictionary.ContainsKey(index))
            {
                Debug.LogWarning($"RemoteUserBehaviour.CreatePointerPin: pin with index {index} already exists!");
                return;
            }

            if (_pointerPin == null)
            {
                // Fetched here in case this runs before Start has loaded it.
                _pointerPin = MultiUserManager.Instance.GetPointerPin();
            }

            GameObject pointerPinGo = Instantiate(_pointerPin);
            pointerPinGo.GetComponentInChildren<MeshRenderer>().material = _pointerMaterial;

            // The subclass hook runs before the pin is parented and positioned, so the local
            // position and rotation set below replace any pose it applies.
            InitialisePointerPin(pointerPinGo, position, rotation);

            // This default stays in use when a component id is given but no component is found,
            // which also leaves the pin unparented.
            float unitScale = 0.001f;

            if (componentInstanceID != -1)
            {
                ComponentInstance component =
                    BaseComponentManagerBase.Instance.GetComponentForInstance(componentInstanceID);

                if (component != null)
                {
                    Transform compTransform = component.transform;
                    if (compTransform == null) return;

                    bool parentNotFound = true;

                    // The pin is attached to the named part when it exists, and otherwise to the
                    // component's own transform.
                    GameObject partGo =
                        MultiUserManager.Instance.GetComponentManager.GetInstanceObject(meshName);

                    if (partGo != null)
                    {
                        pointerPinGo.transform.parent = partGo.transform;
                        parentNotFound = false;
                    }

                    if (parentNotFound)
                    {
                        pointerPinGo.transform.parent = compTransform;
                    }

                    // A component without a CAD file falls back to 0.001.
                    unitScale = component.CadFile != null ? component.CadFile.UnitScale : 0.001f;
                }
                else
                {
                    Debug.LogWarning(
                        $"RemoteUserBehaviour.CreatePointerPin: Failed to find component {componentInstanceID}");
                }
            }
            else
            {
                // Without a component id the named part is required; if it is missing, the new pin
                // is destroyed and nothing is recorded.
                GameObject partGo = MultiUserManager.Instance.GetComponentManager.GetInstanceObject(meshName);
                if (partGo == null)
                {
                    Debug.LogWarning(
                        $"RemoteUserBehaviour.CreatePointerPin: Failed to find part {meshName}");
                    Destroy(pointerPinGo);
                    return;
                }
                pointerPinGo.transform.parent = partGo.transform;
                // Here the scale comes from the application's current base CAD file rather than
                // from a component.
                unitScale = ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
            }

            // Only the position is scaled: position (250, 0, 100) with unit scale 0.001 becomes
            // local (0.25, 0, 0.1) under the parent, while the rotation is used as given, in
            // degrees.
            pointerPinGo.transform.localPosition = position * unitScale;
            pointerPinGo.transform.localEulerAngles = rotation;

            // Set the name and material of the pointer pin
            PointerPinBehaviour behaviour = pointerPinGo.GetComponent<PointerPinBehaviour>();
            // Labels the pin with the stored user name, so SetUserData must have run before any
            // pin is created.
            behaviour.SetPointerPinName(_avatarData.userName);
            behaviour.SetMaterial(_pointerMaterial);

            // Registered only after every step succeeds, so each early return above leaves the
            // dictionary unchanged.
            _pointerPinDictionary.Add(index, pointerPinGo);
        }

        public void DeletePointerPin(int index)
        {
            // An unknown index is ignored.
            if (_pointerPinDictionary.ContainsKey(index))
            {
                Destroy(_pointerPinDictionary[index]);
                _pointerPinDictionary.Remove(index);
            }
        }

        public virtual void TeleportToThisUser()
        { }

        public void SetUserCommentsPermissions(CommentsPermissions permissions)
        {
            // Only if host ownership
            if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
            {
                // Sends the request with this remote user's network id; if the local user is not
                // the active host, the call does nothing.
                BaseNetworkClientMain.Instance.ChangeUserCommentsPermissions(NetworkId, permissions);
            }
        }

        public abstract void PromoteUserToHost();

        #endregion

        #region Protected Methods

        /// <summary>
        /// Subclass hook called by CreatePointerPin after the pin is instantiated and given the
        /// user's material; the base version does nothing.
        /// </summary>
        protected virtual void InitialisePointerPin(GameObject newPointerPin, Vector3 position, Vector3 rotation)
        { }

        #endregion

        #region Private Methods

        private void DeleteAllPins()
        {
            foreach (KeyValuePair<int, GameObject> kvp in _pointerPinDictionary)
            {
                // Skips pins already destroyed elsewhere, since a destroyed Unity object compares
                // equal to null.
                if (kvp.Value != null)
                {
                    Destroy(kvp.Value);
                }
            }
            
            // Cleared after the loop, because removing entries while enumerating a dictionary
            // throws.
            _pointerPinDictionary.Clear();
        }

        /// <summary>
        /// Method for updating the layout on the name badge <br />
        /// </summary>
        protected void UpdateNameBadgeLayout()
        {
            StartCoroutine(UpdateNameBadgeLayoutAsync());
        }

        private IEnumerator UpdateNameBadgeLayoutAsync()
        {
            // Wait until end of frame to make sure text & canvases are all updated
            yield return new WaitForEndOfFrame();
            // Each UpdateNameBadgeLayout call starts its own coroutine, so calling both
            // SetUserData and SetHostState in one frame rebuilds the badge twice.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_nameBadgeRectTransform);
        }
        


        #endregion

        #region MonoBehaviour Callbacks

        protected virtual void Start()
        {
            _networkTransform = transform.parent;

            // Skipped when SetUserData has already created and tinted the material.
            if (_pointerMaterial == null)
            {
                _pointerMaterial = Instantiate(MultiUserManager.Instance.GetPointerPinMaterial());
            }
            
            // Read once. The preference chooses between a full beam and only the start and end
            // markers, and Update resizes the beam only in full mode.
            _fullPointer = PreferenceManager.Instance.ShowFullLaserPointer;

            if (_fullPointer)
            {
                pointer.gameObject.SetActive(true);
                pointerStart.gameObject.SetActive(false);
                pointerEnd.gameObject.SetActive(false);
            }
            else
            {
                pointer.gameObject.SetActive(false);
                pointerStart.gameObject.SetActive(true);
                pointerEnd.gameObject.SetActive(true);
            }

            _pointerPin = MultiUserManager.Instance.GetPointerPin();

            // parent avatar to origin
            foreach (Transform transform in _controllerPlaceholders)
            {
                // Passing true keeps their world pose; from here on, the local poses set in Update
                // are relative to the XR origin rather than the avatar.
                transform.SetParent(XROriginManager.Transform, true);
            }
            
            // These objects now sit outside this hierarchy, which is why OnDestroy destroys them
            // explicitly.
            pointerTransform.SetParent(XROriginManager.Transform, true);
            
        }

        private void Update()
        {
            // Position eases with SmoothDamp over about 0.1 s. Rotation covers a fraction
            // deltaTime*20 of the remaining angle each frame, about a third at 60 fps, and Lerp
            // clamps that fraction to 1 once a frame takes longer than 0.05 s.
            _networkTransform.SetLocalPositionAndRotation(
                Vector3.SmoothDamp(_networkTransform.localPosition, _position, ref _positionVel, 0.1f),
                Quaternion.Lerp(_networkTransform.localRotation, _rotation, Time.deltaTime * 20));

            if (_pointerVisible)
            {
                pointerTransform.SetLocalPositionAndRotation(
                    Vector3.SmoothDamp(pointerTransform.localPosition, _pointerPosition, ref _pointerPositionVel,
                        0.1f),
                    Quaternion.Lerp(pointerTransform.localRotation, _pointerRotation, Time.deltaTime * 20));

                if (_fullPointer)
                {
                    _pointerScale.z = _pointerLength;
                    _pointerOffset.z = _pointerLength / 2;
                    pointer.localScale = _pointerScale;
                    pointer.localPosition = _pointerOffset;
                }

                // The cursor sits at the tip of the pointer, pointer length units along local Z.
                _cursorPosition.z = _pointerLength;
                cursor.localPosition = _cursorPosition;
            }

            // Both placeholders are eased even while inactive, so each is already near its target
            // when SetControllerTransform switches it on.
            _controllerPlaceholders[0].SetLocalPositionAndRotation(
                Vector3.SmoothDamp(_controllerPlaceholders[0].localPosition,
                    _primaryControllerPosition, ref _primaryControllerVelocity, 0.1f),
                Quaternion.Lerp(_controllerPlaceholders[0].localRotation,
                    _primaryControllerRotation, Time.deltaTime * 20));

            _controllerPlaceholders[1].SetLocalPositionAndRotation(
                Vector3.SmoothDamp(_controllerPlaceholders[1].localPosition,
                    _secondaryControllerPosition, ref _secondaryControllerVelocity, 0.1f),
                Quaternion.Lerp(_controllerPlaceholders[1].localRotation,
                    _secondaryControllerRotation, Time.deltaTime * 20));
        }

        private void OnDestroy()
        {
            // Pins are parented to parts or components outside this object, so they must be
            // destroyed here to disappear with the user.
            DeleteAllPins();

            foreach (Transform transform in _controllerPlaceholders)
            {
                Destroy(transform.gameObject);
            }
            
            Destroy(pointerTransform.gameObject);
        }

        #endregion

        /// <summary>
        /// Per-gender prefab set, chosen in SetUserData by isMale; the torso prefab must carry an
        /// AvatarNeckTracking component and a SkinnedMeshRenderer in its children.
        /// </summary>
        [Serializable]
        private struct AvatarOptions
        {
            public GameObject torso;
            public GameObject headHair;
            public GameObject headNoHair;
            public GameObject capHair;
            public GameObject capNoHair;
            public GameObject glasses;
            public GameObject goggles;
        }
    }
}
