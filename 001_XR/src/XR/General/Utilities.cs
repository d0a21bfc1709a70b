/*
 * Unity helpers shared by the XR code. They cover objects that outlive scene loads, self-showing
 * progress and message panels, and a type-keyed registry of global singletons. They also rebuild a
 * trimmed copy of a model hierarchy, marshal work onto the main thread, and turn objects toward
 * the camera. Two pieces of static state are shared: the Managers dictionary, from which
 * LightingManager reads QualityManager, and the MainThreadInvoker instance, which the progress
 * panel uses so SetProgress can be called from worker threads. ObjectDuplicator builds copies
 * either in one call or spread across frames through a coroutine that reports completion by
 * callback.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using UnityEngine.UI;
using XR.Utility;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace XR.General
{
    /// <summary>
    /// Marker attribute with no data of its own; it only tags a serialized field.
    /// </summary>
    public class LayerAttribute : PropertyAttribute { }

    /// <summary>
    /// Keeps its GameObject alive across scene loads and, when removeOnReload is set, destroys it
    /// once the scene that was active at Start is loaded again.
    /// </summary>
    public class KeepLoadedBehaviour : MonoBehaviour
    {
        public bool removeOnReload = true;
        /// <summary>
        /// Set only in Start when removeOnReload is true; the match is by scene name, so any scene
        /// loaded under that same name also removes the object.
        /// </summary>
        string _creationScene;

        public void Unload()
        {
            Destroy(gameObject);
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == _creationScene)
                DestroyImmediate(gameObject);
        }

        void Awake()
        {
            DontDestroyOnLoad(gameObject);
        }

        void Start()
        {
            if (removeOnReload)
            {
                // OnDestroy reads the same flag to unsubscribe, so the subscription and its
                // removal stay paired only while removeOnReload keeps the value it had at Start.
                _creationScene = SceneManager.GetActiveScene().name;
                SceneManager.sceneLoaded += OnSceneLoaded;
            }
        }

        void OnDestroy()
        {
            // sceneLoaded is a static event, so the handler must be removed or the event keeps
            // calling into a destroyed component.
            if (removeOnReload)
                SceneManager.sceneLoaded -= OnSceneLoaded;
        }
    }

    /// <summary>
    /// Drives a progress bar with two modes: a _progress of exactly 0 shows a sliding indeterminate
    /// indicator after a half-second delay, and values between 0 and 1 fill the bar smoothly. A
    /// value of 1 or more closes the panel. While it is shown, it can disable colliders elsewhere
    /// under its parent.
    /// </summary>
    public class BaseProgressPanelViewModel : MonoBehaviour, IProgressIndicator
    {
        [FormerlySerializedAs("progressBar")] [SerializeField] Image _progressBar;
        [FormerlySerializedAs("progressMessage")] [SerializeField] TMP_Text _progressMessage;
        [FormerlySerializedAs("indeterminateIndicator")] [SerializeField] RectTransform _indeterminateIndicator;
        [FormerlySerializedAs("cancelButton")] [SerializeField] GameObject _cancelButton;
        [SerializeField] bool _isClosingParents = true;
        [SerializeField] bool _isBlockingInteraction;

        /// <summary>
        /// _indeterminateTime is the Time.time at which the sliding indicator may start, _value is
        /// the seconds elapsed since then, _maxX is the indicator's travel range in pixels, and
        /// _velocity is SmoothDamp's carried state.
        /// </summary>
        float _progress;
        bool _isIndeterminate;
        float _indeterminateTime;
        float _maxX;
        float _value;
        float _velocity;
        Action _cancelCallback;

        /// <summary>
        /// Every collider under the parent at blocking time, kept so the same set can be re-enabled
        /// later.
        /// </summary>
        Collider[] _blockedColliders;

        public string Message => _progressMessage != null ? _progressMessage.text : string.Empty;

        /// <summary>
        /// Resets the bar to zero, which puts Update in indeterminate mode, and shows the cancel
        /// button only when a callback is supplied.
        /// </summary>
        public virtual void ShowProgress(string message, Action cancelCallback = null, bool forceActiveRecursively = true)
        {
            if (_progressMessage != null)
                _progressMessage.text = message;
            _progressBar.fillAmount = 0;
            _progress = 0;
            if (_indeterminateIndicator != null)
                _indeterminateIndicator.gameObject.SetActive(false);
            _isIndeterminate = false;
            // Example: if this is called at Time.time 10 and no progress arrives, the indicator
            // starts sliding at 10.5.
            _indeterminateTime = Time.time + 0.5f;
            _cancelCallback = cancelCallback;
            if (_cancelButton != null)
                _cancelButton.SetActive(_cancelCallback != null);
            
            if (forceActiveRecursively)
                ForceOpen();
            else 
                gameObject.SetActive(true);
            
            BlockInteraction();
        }

        /// <summary>
        /// Only the field write happens on the calling thread. Activating or closing the panel goes
        /// through MainThreadInvoker, so callers on other threads are allowed. A value of 1 or more
        /// always closes the panel; a lower value with forceActiveRecursively false only records
        /// the progress.
        /// </summary>
        public void SetProgress(float value, bool forceActiveRecursively = true)
        {
            _progress = value;

            if (value < 1)
            {
                if (forceActiveRecursively)
                {
                    MainThreadInvoker.Invoke(() =>
                    {
                        ForceOpen();
                    });
                }
            }
            else
                MainThreadInvoker.Invoke(() =>
                {
                    ClosePanel();
                });
        }

        /// <summary>
        /// Precondition: ShowProgress received a cancelCallback, since the button is only shown
        /// then. Setting _progress to 0 sends Update back to the indeterminate animation until
        /// progress resumes or the panel closes.
        /// </summary>
        public virtual void Cancel()
        {
            _cancelButton.SetActive(false);
            _progress = 0;
            UnblockInteraction();
            
            if (_progressMessage != null)
                _progressMessage.text = "Cancelling...";
            
            _cancelCallback.Invoke();
        }

        /// <summary>
        /// Any earlier block is undone first so its list is not lost. Colliders in the panel's own
        /// subtree stay on, because IsChildOf is also true for the panel's transform itself. This
        /// requires the panel to have a parent when _isBlockingInteraction is set.
        /// </summary>
        void BlockInteraction()
        {
            if (_isBlockingInteraction)
            {
                if (_blockedColliders != null)
                    UnblockInteraction();

                _blockedColliders = transform.parent.GetComponentsInChildren<Collider>();
                foreach (var c in _blockedColliders)
                {
                    if (!c.transform.IsChildOf(transform))
                        c.enabled = false;
                }
            }
        }

        /// <summary>
        /// The null check skips colliders destroyed meanwhile. Clearing the array makes repeat
        /// calls, such as from ClosePanel followed by OnDisable, do nothing.
        /// </summary>
        void UnblockInteraction()
        {
            if (_blockedColliders != null)
            {
                foreach (var c in _blockedColliders)
                {
                    if (c != null)
                        c.enabled = true;
                }

                _blockedColliders = null;
            }
        }

        /// <summary>
        /// The bar is set to the current progress before activation so it does not appear with a
        /// stale fill.
        /// </summary>
        void ForceOpen()
        {
            if (!gameObject.activeInHierarchy)
            {
                _progressBar.fillAmount = _progress;
                gameObject.EnsureActive();
            }
        }

        void ClosePanel()
        {
            if (_isClosingParents)
                gameObject.DeactivateParentHierarchy();
            else
                gameObject.SetActive(false);
            
            UnblockInteraction();
            
            if (_progressMessage != null)
                _progressMessage.text = string.Empty;
        }

        /// <summary>
        /// The mode is chosen by exact equality with 0, so any positive progress switches to the
        /// filled bar. Example: with a 400-pixel bar and a 50-pixel indicator, _maxX is 350.
        /// PingPong(_value*175, 350) puts the indicator at 175 after 1 s, 350 after 2 s and back at
        /// 175 after 3 s, so a one-way sweep always takes 2 s whatever the width.
        /// </summary>
        void Update()
        {
            if (_progress == 0)
            {
                _progressBar.fillAmount = 0;

                _value = Time.time - _indeterminateTime;
                if (_value >= 0)
                {
                    if (!_isIndeterminate)
                    {
                        _isIndeterminate = true;
                        if (_indeterminateIndicator != null)
                        {
                            _indeterminateIndicator.gameObject.SetActive(true);
                            // Computed once on entering indeterminate mode, so later layout
                            // changes are not picked up until the mode is entered again.
                            _maxX = _progressBar.rectTransform.rect.width - _indeterminateIndicator.rect.width;
                        }
                    }
                    if (_indeterminateIndicator != null)
                        _indeterminateIndicator.anchoredPosition = new Vector2(Mathf.PingPong(_value * _maxX / 2, _maxX), 0);
                }
            }
            else
            {
                // A smooth time of 0.05 s makes the fill catch up within a few frames; _velocity
                // must persist between frames for SmoothDamp to ease correctly.
                _progressBar.fillAmount = Mathf.SmoothDamp(_progressBar.fillAmount, _progress, ref _velocity, 0.05f);                
                if (_isIndeterminate)
                {
                    if (_indeterminateIndicator != null)
                        _indeterminateIndicator.gameObject.SetActive(false);
                    _isIndeterminate = false;
                }
            }
        }

        /// <summary>
        /// Disabling restores colliders, so no exit path leaves the scene's interaction blocked.
        /// </summary>
        void OnDisable()
        {
            UnblockInteraction();
            _progressBar.fillAmount = 0;
        }

        public void SetMessage(string message)
        {
            if (_progressMessage != null)
                _progressMessage.text = message;
        }
    }

    public static class BaseMachineID
    {
        public static string GetID()
        {
            return SystemInfo.deviceUniqueIdentifier;
        }
    }

    public static class DictionaryExtensions
    {
        /// <summary>
        /// Linear search: ContainsValue scans first and the loop scans again. With duplicate
        /// values, the key returned is the first one met in the dictionary's enumeration order.
        /// </summary>
        public static bool TryGetKeyForValue<K, V>(this Dictionary<K, V> dictionary, V value, out K key)
        {
            if (dictionary.ContainsValue(value))
            {
                foreach (var pair in dictionary)
                {
                    if (pair.Value.Equals(value))
                    {
                        key = pair.Key;
                        return true;
                    }
                }
            }
            // On a miss, key is default(K), for example null or 0.
            key = default(K);
            return false;
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>
        /// Joins messages innermost first, separated by "|". Example: outer "A" wrapping "B"
        /// wrapping "C" gives "B|A" after one step, then "C|B|A".
        /// </summary>
        public static string AllMessages(this Exception ex)
        {
            var exceptionString = new System.Text.StringBuilder(ex.Message);
            for (var e = ex.InnerException; e != null; e = e.InnerException)
            {
                exceptionString.Insert(0, "|");
                exceptionString.Insert(0, e.Message);
            }
            return exceptionString.ToString();
        }
    }

    /// <summary>
    /// Places the object a fixed distance from its parent toward the camera and turns it to face
    /// the camera or away from it. _camera is never assigned in this class, so a subclass must set
    /// it before the first Update.
    /// </summary>
    public class BaseLookAtCamera : MonoBehaviour
    {
        [Tooltip("Offset relative to parent, towards the camera.")]
        [FormerlySerializedAs("offsetDistance")]
        [SerializeField] float _offsetDistance = 0.2f;
        [SerializeField] bool _flipChildren;

        Transform _parent;
        protected Transform _camera;

        protected virtual float OffsetDistance => _offsetDistance;

        protected virtual void Start()
        {
            _parent = transform.parent;
        }
        
        void Update()
        {
            // The field value only switches the offset on or off; the distance actually used comes
            // from the overridable OffsetDistance property.
            if (_offsetDistance != 0f)
            {
                // MoveTowards never overshoots, so if the camera is nearer to the parent than the
                // offset, the object sits at the camera's position.
                transform.position = Vector3.MoveTowards(_parent.position, _camera.position, OffsetDistance);
            }

            Transform t;
            if (_flipChildren)
            {
                // flip the camera vector so we're facing away from it
                t = _camera.transform;
                var lookAtCameraVector = t.position - transform.position;
                // Looking at the point mirrored through the object makes its forward axis point
                // directly away from the camera.
                transform.LookAt(transform.position - lookAtCameraVector, Vector3.up);
            }
            else
                // point at the camera
                transform.LookAt(_camera);
        }
    }

    /// <summary>
    /// Fills a title and message and activates the panel. On close, it hides either itself or its
    /// parent hierarchy and then runs the stored close action. That action is kept after use, so it
    /// runs on every close until replaced.
    /// </summary>
    public class BaseMessagePanelViewModel : MonoBehaviour
    {
        [FormerlySerializedAs("titleText")] [SerializeField] TMP_Text _titleText;
        [FormerlySerializedAs("messageText")] [SerializeField] TMP_Text _messageText;
        [SerializeField] bool isClosingParents;
        Action _onClose;

        public void SetCloseAction(Action onClose)
        {
            _onClose = onClose;
        }
        
        public virtual void ShowMessage(string title, string message)
        {
            _titleText.text = title;
            _messageText.text = message;
            if (!gameObject.activeInHierarchy)
                gameObject.EnsureActive();
        }

        /// <summary>
        /// Same as Close; both names lead to the same hide-then-callback sequence.
        /// </summary>
        public void OnClose()
        {
            Close();
        }

        public void Close()
        {
            if (isClosingParents)
                gameObject.DeactivateParentHierarchy();
            else
                gameObject.SetActive(false);

            _onClose?.Invoke();
        }
    }

    /// <summary>
    /// One object per compile-time type T, not per runtime type. Example: Add&lt;IFoo&gt;(x)
    /// followed by Get&lt;Foo&gt;() returns default. A plain Dictionary is not synchronized, so
    /// calls belong on one thread.
    /// </summary>
    public static class Managers
    {
        static readonly Dictionary<Type, object> _managers = new Dictionary<Type, object>();

        /// <summary>
        /// A second Add for the same T replaces the earlier object.
        /// </summary>
        public static void Add<T>(T globalSingleton)
        {
            Type type = typeof(T);
            if (_managers.ContainsKey(type))
                _managers[type] = globalSingleton;
            else
                _managers.Add(type, globalSingleton);
        }

        /// <summary>
        /// Removes the entry only if it is this exact instance, so a stale owner cannot remove a
        /// newer registration.
        /// </summary>
        public static void Remove<T>(T globalSingleton)
        {
            Type type = typeof(T);
            if (_managers.ContainsKey(type))
                if (_managers[type] == (object)globalSingleton)
                    _managers.Remove(type);
        }

        public static bool Has<T>()
        {
            return _managers.ContainsKey(typeof(T));
        }

        /// <summary>
        /// Returns default, which is null for classes, when T was never added; callers that
        /// dereference the result need the registration to happen first.
        /// </summary>
        public static T Get<T>()
        {
            if (_managers.ContainsKey(typeof(T)))
                return (T)_managers[typeof(T)];

            return default(T);
        }
    }

    public static class ObjectDuplicator
    {
        /// <summary>
        /// Rebuilds only transforms on the CADModel or Default layers as new empty GameObjects. It
        /// then copies the mesh, the first material or the override, and optionally a MeshCollider,
        /// but only for renderers on CADModel. If the root itself is on neither layer, no copy root
        /// is made, the method returns null and its direct children report a missing parent.
        /// </summary>
        public static GameObject DuplicateObject(GameObject gameObject, bool includeColliders,
            Material matOverride = null)
        {
            // build dictionary of transforms and their parents

            Dictionary<Transform, Transform> objectParents = new Dictionary<Transform, Transform>();

            // NameToLayer returns -1 for an undefined layer name, and then no object matches it.
            int cadLayerIndex = LayerMask.NameToLayer("CADModel");
            int defaultLayerIndex = LayerMask.NameToLayer("Default");

            foreach (Transform child in gameObject.transform.GetComponentsInChildren<Transform>())
            {
                if (child.gameObject.layer == cadLayerIndex || child.gameObject.layer == defaultLayerIndex)
                    objectParents.Add(child, child.parent);
            }

            //build duplicate structure
            //build dictionary of original transform and duplicate transform
            Dictionary<Transform, Transform> structure = new Dictionary<Transform, Transform>();
            GameObject so = null;
            foreach (KeyValuePair<Transform, Transform> entry in objectParents)
            {
                //for the parent object, create a parent object
                if (entry.Key == gameObject.transform)
                {
                    so = new GameObject("Duplicate: " + entry.Key.name)
                    {
                        transform =
                        {
                            parent = gameObject.transform.parent
                        }
                    };
                    // World pose is copied and local scale reused; this works because the copy
                    // shares the original's parent.
                    so.transform.SetPositionAndRotation(entry.Key.position, entry.Key.rotation);
                    so.transform.localScale = entry.Key.localScale;
                    structure.Add(entry.Key, so.transform);
                    continue;
                }

                //build child object 
                GameObject o = new GameObject(entry.Key.name);

                //find parent
                Transform parent = entry.Value;
                // A child is attached only if its original parent was already copied. A skipped
                // parent, for example one on another layer, leaves the child unparented and
                // logged.
                if (structure.ContainsKey(parent))
                {
                    o.transform.SetParent(structure[parent]);
                    o.transform.SetLocalPositionAndRotation(entry.Key.localPosition, entry.Key.localRotation);
                    o.transform.localScale = entry.Key.localScale;
                    structure.Add(entry.Key, o.transform);
                }
                else
                    VerboseDebug.Log(
                        "ObjectDuplicator cannot find parent '" + parent.name + "' for '" + entry.Key.name +
                        "'", LogType.Log);
            }

            MeshFilter meshFilter = null;

            foreach (KeyValuePair<Transform, Transform> entry in structure)
            {
                Renderer renderer = entry.Key.GetComponent<Renderer>();

                if (renderer == null || renderer.gameObject.layer != cadLayerIndex)
                    continue;

                if (renderer is MeshRenderer)
                {
                    MeshFilter sourceFilter = entry.Key.GetComponent<MeshFilter>();
                    if (sourceFilter != null)
                    {
                        meshFilter = entry.Value.gameObject.AddComponent<MeshFilter>();
                        meshFilter.mesh = sourceFilter.mesh;
                    }
                }
                else if (renderer is SkinnedMeshRenderer)
                {
                    meshFilter = entry.Value.gameObject.AddComponent<MeshFilter>();
                    meshFilter.mesh = (renderer as SkinnedMeshRenderer).sharedMesh;
                    // For skinned meshes, the original parent's local rotation is applied on top
                    // of the copy's own.
                    entry.Value.localRotation *= entry.Key.parent.localRotation;
                }

                if (meshFilter != null)
                {
                    // Only the first material is carried over. The override test uses Unity's
                    // object truthiness, so a destroyed material counts as absent.
                    entry.Value.gameObject.AddComponent<MeshRenderer>().materials = matOverride
                        ? new[] { matOverride }
                        : new[] { renderer.materials[0] };

                    if (includeColliders)
                        entry.Value.gameObject.AddComponent<MeshCollider>().sharedMesh = meshFilter.mesh;
                }
            }

            return so;
        }

        /// <summary>
        /// Returns the top-level copy at once with the source's pose, but its children and meshes
        /// are added over later frames. The root is always kept regardless of layer, and
        /// onDuplicationCompleted marks when the copy is complete.
        /// </summary>
        public static GameObject DuplicateObject(GameObject gameObject, bool includeColliders, Material matOverride,
            Action onDuplicationCompleted)
        {
            GameObject so = new GameObject("Duplicate: " + gameObject.name)
            {
                transform =
                {
                    parent = gameObject.transform.parent
                }
            };
            so.transform.SetPositionAndRotation(gameObject.transform.position, gameObject.transform.rotation);
            so.transform.localScale = gameObject.transform.localScale;

            CoroutineManager.Start(
                DuplicateChildren(so, gameObject, includeColliders, matOverride, onDuplicationCompleted));

            return so;
        }

        static IEnumerator DuplicateChildren(GameObject topObject, GameObject obj, bool includeColliders,
            Material matOverride, Action onDuplicationCompleted)
        {
            Dictionary<Transform, Transform> objectParents = new Dictionary<Transform, Transform>();

            int cadLayerIndex = LayerMask.NameToLayer("CADModel");
            int defaultLayerIndex = LayerMask.NameToLayer("Default");

            foreach (Transform child in obj.transform.GetComponentsInChildren<Transform>())
            {
                // The root is skipped because the structure map is seeded with it below.
                if (child == obj.transform)
                    continue;

                if (child.gameObject.layer == cadLayerIndex || child.gameObject.layer == defaultLayerIndex)
                    objectParents.Add(child, child.parent);
            }

            // Collecting the hierarchy is one frame's work; building starts on the next frame.
            yield return null;

            Dictionary<Transform, Transform> structure = new Dictionary<Transform, Transform>
            {
                { obj.transform, topObject.transform }
            };

            Stopwatch s = new Stopwatch();
            s.Start();

            foreach (KeyValuePair<Transform, Transform> entry in objectParents)
            {
                // Frame budget of about 10 ms. Example: if each copy costs 0.5 ms, roughly 21
                // objects are built before the coroutine yields and the clock restarts.
                if (s.ElapsedMilliseconds > 10)
                {
                    yield return null;
                    s.Restart();
                }

                //build child object 
                GameObject o = new GameObject(entry.Key.name);

                //find parent
                Transform parent = entry.Value;
                if (structure.ContainsKey(parent))
                {
                    o.transform.SetParent(structure[parent]);
                    o.transform.SetLocalPositionAndRotation(entry.Key.localPosition, entry.Key.localRotation);
                    o.transform.localScale = entry.Key.localScale;
                    structure.Add(entry.Key, o.transform);
                }
                else
                    VerboseDebug.Log(
                        "ObjectDuplicator cannot find parent '" + parent.name + "' for '" + entry.Key.name +
                        "'", LogType.Log);
            }

            // The mesh pass gets a fresh budget but starts in the same frame, with no yield
            // between the passes.
            s.Restart();

            MeshFilter meshFilter = null;

            // The seeded root is included here, so its own renderer is copied when it is on
            // CADModel.
            foreach (KeyValuePair<Transform, Transform> entry in structure)
            {
                if (s.ElapsedMilliseconds > 10)
                {
                    yield return null;
                    s.Restart();
                }

                Renderer renderer = entry.Key.GetComponent<Renderer>();

                if (renderer != null && renderer.gameObject.layer == cadLayerIndex)
                {
                    if (renderer is MeshRenderer)
                    {
                        MeshFilter sourceFilter = entry.Key.GetComponent<MeshFilter>();
                        if (sourceFilter != null)
                        {
                            meshFilter = entry.Value.gameObject.AddComponent<MeshFilter>();
                            meshFilter.mesh = sourceFilter.mesh;
                        }
                    }
                    else if (renderer is SkinnedMeshRenderer)
                    {
                        meshFilter = entry.Value.gameObject.AddComponent<MeshFilter>();
                        meshFilter.mesh = (renderer as SkinnedMeshRenderer).sharedMesh;
                        entry.Value.localRotation *= entry.Key.parent.localRotation;
                    }

                    if (meshFilter != null)
                    {
                        entry.Value.gameObject.AddComponent<MeshRenderer>().materials = matOverride
                            ? new[] { matOverride }
                            : new[] { renderer.materials[0] };

                        if (includeColliders)
                            entry.Value.gameObject.AddComponent<MeshCollider>().sharedMesh = meshFilter.mesh;
                    }
                }
            }

            onDuplicationCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Plain data asset grouping per-level materials and render options; nothing in this code reads
    /// it.
    /// </summary>
    [CreateAssetMenu(fileName = "QualityLevel", menuName = "Contoso/Quality Level")]
    public class QualityLevel : ScriptableObject
    {
        public string Name = string.Empty;

        [Header("Materials")] public Material opaque;
        public Material transparent;
        public Material points;

        [Header("Render Settings")] public ShadowCastingMode castShadows;
        public bool receiveShadows;
        public LightProbeUsage useLightProbes;
        public ReflectionProbeUsage useReflectionProbes;

        [Header("Advanced Settings")] public float renderScale = 1.0f;
        public string qualityName = "VR Quality";
    }

    /// <summary>
    /// At Start, chooses lighting by comparing QualityManager's level with a threshold. Example:
    /// with _qualityLevel 1, levels 0 and 1 enable the high-quality lights and 2 or more disable
    /// them. QualityManager must already be registered in Managers, or Get returns null.
    /// </summary>
    public class LightingManager : MonoBehaviour
    {
        [FormerlySerializedAs("HighQualityLights")] [SerializeField] GameObject _highQualityLights;
        [FormerlySerializedAs("ambientColour")] [SerializeField] Color _ambientColour = Color.white;
        [FormerlySerializedAs("qualityLevel")] [SerializeField] int _qualityLevel;

        void Start()
        {
            if (Managers.Get<QualityManager>().Level <= _qualityLevel)
            {
                _highQualityLights.SetActive(true);
                // The sun becomes the Light on the high-quality object, which is null if that
                // object has none.
                RenderSettings.sun = _highQualityLights.GetComponent<Light>();
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = _ambientColour;
            }
            else
            {
                _highQualityLights.SetActive(false);
                RenderSettings.sun = null;
                // Only the sky colour is set; the equator and ground colours keep their previous
                // values.
                RenderSettings.ambientMode = AmbientMode.Trilight;
                RenderSettings.ambientSkyColor = Color.white;
            }
        }
    }

    /// <summary>
    /// Runs actions on Unity's main thread. It calls them directly when already there, otherwise
    /// queues them for an async dispatcher that resumes on the main thread and drains the queue.
    /// </summary>
    public class MainThreadInvoker
    {
        readonly ConcurrentQueue<Action> _actionQueue = new ConcurrentQueue<Action>();

        readonly int _mainThreadID;

        Task _dispatcherTask;

        MainThreadInvoker()
        {
            _mainThreadID = Thread.CurrentThread.ManagedThreadId;
            Debug.Log(String.Format("[MainThreadInvoker] created: {0}", _mainThreadID));
        }

        /// <summary>
        /// Created when the class is first used. The BeforeSceneLoad hook reads it to force that
        /// to happen on Unity's main thread, so _mainThreadID records the main thread.
        /// </summary>
        static readonly MainThreadInvoker _instance = new MainThreadInvoker();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void OnRuntimeInitialized()
        {
            _ = _instance._mainThreadID;
        }

        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == _instance._mainThreadID;

        /// <summary>
        /// On the main thread the action runs before Invoke returns and its exceptions reach the
        /// caller. From other threads the caller does not wait, and exceptions are only logged.
        /// </summary>
        public static void Invoke(Action action)
        {
            if (IsMainThread)
                action();
            else
                _instance.AddAction(action);
        }

        void AddAction(Action action)
        {
            // Emptiness is read before enqueuing. A new dispatcher starts when the queue was empty
            // or the last one finished. If two dispatchers run at once they share one
            // ConcurrentQueue, and TryDequeue hands each action to only one of them.
            bool wasEmpty = _actionQueue.IsEmpty;
            _actionQueue.Enqueue(action);

            if (wasEmpty || _dispatcherTask is null || _dispatcherTask.IsCompleted)
                _dispatcherTask = ProcessActionsAsync();
        }

        async Task ProcessActionsAsync()
        {
            // Everything after this await runs on Unity's main thread, whichever thread called
            // AddAction.
            await Awaitable.MainThreadAsync();

            // Keeps draining until empty, including actions queued while earlier ones ran.
            while (!_actionQueue.IsEmpty)
            {
                if (_actionQueue.TryDequeue(out var action))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        // A failing action is logged and the loop continues with the rest.
                        Debug.LogException(ex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Caches Camera.main at Start, which is null if no camera is tagged MainCamera. In LateUpdate,
    /// after other movement for the frame, it turns to face away from that camera.
    /// </summary>
    public class CameraFacingBillboardBase : MonoBehaviour
    {
        protected Camera _camera;

        void Start()
        {
            _camera = Camera.main;
        }

        /// <summary>
        /// position*2 - camera is the camera's position mirrored through the object. Example:
        /// object at (0,0,0) and camera at (0,0,-5) give the target (0,0,5), so forward points
        /// along +z, away from the camera.
        /// </summary>
        protected virtual void LateUpdate()
        {
            // face along the reverse of the camera vector, away from the camera
            transform.LookAt(transform.position * 2 - _camera.transform.position, Vector3.up);
        }
    }
}
