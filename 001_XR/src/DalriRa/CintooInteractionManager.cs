using System.Collections;
using System.Collections.Generic;
using Cintoo.Viewer.Scene;
using UnityEngine;

namespace DalriRa
{
    /// <summary>
    /// Runs an open Cintoo project in the scene: asks CintooManager to open it, keeps the opened
    /// workzone's node data, starts and stops the mesh part processing, fetches the tag groups, and
    /// reports whether the project opened or failed. Closing takes all of it down again.
    /// </summary>
    public class CintooInteractionManager : MonoBehaviour
    {
        public static CintooInteractionManager Instance { get; private set; }

        [SerializeField] private CintooManager _cintooManager;
        [SerializeField] private MeshPartProcessor _meshPartProcessor;

        [Header("Tag Properties Panel")]
        [SerializeField] private CintooTagPropertiesPanel _tagPropertiesPanelPrefab;
        [SerializeField] private Transform _tagPropertiesPanelParent;

        private readonly Dictionary<string, WorkzoneNodeData> _workzones = new Dictionary<string, WorkzoneNodeData>();
        private List<CintooTagGroup> _tagGroups = new List<CintooTagGroup>();
        private string _projectID = string.Empty;
        private bool _listening;

        /// <summary>
        /// Set when opening the project failed (or the service reported an error) since the last
        /// open request.
        /// </summary>
        public bool LoadError { get; private set; }

        /// <summary>
        /// Set once the project's workzone has opened.
        /// </summary>
        public bool ProjectOpened { get; private set; }

        /// <summary>
        /// The id of the workzone that was opened (the project id); empty while none is open.
        /// </summary>
        public string RootWorkzoneID { get; private set; } = string.Empty;

        /// <summary>
        /// The workzone the service opened, while a project is open.
        /// </summary>
        public Workzone CurrentWorkzone { get; private set; }

        public IReadOnlyList<CintooTagGroup> TagGroups => _tagGroups;

        /// <summary>
        /// True while the tag groups of the open project are being fetched.
        /// </summary>
        public bool FetchingTags { get; private set; }

        public CintooTagPropertiesPanel TagPropertiesPanelPrefab => _tagPropertiesPanelPrefab;

        public Transform TagPropertiesPanelParent => _tagPropertiesPanelParent;

        private CintooManager Manager => _cintooManager != null ? _cintooManager : CintooManager.Instance;

        /// <summary>
        /// Asks for the project to be opened; ProjectOpened or LoadError tells how it went.
        /// </summary>
        public void OpenCintooProject(string projectID)
        {
            LoadError = false;

            if (ProjectOpened && projectID == _projectID)
            {
                return;
            }

            if (ProjectOpened)
            {
                CloseOpenProject();
            }

            var manager = Manager;
            if (manager == null || string.IsNullOrEmpty(projectID))
            {
                Debug.LogError("[Cintoo] No project to open.");
                LoadError = true;
                return;
            }

            _projectID = projectID;
            Listen(manager, true);
            manager.OpenProject(projectID);
        }

        /// <summary>
        /// Closes the open project (if any): tags, workzones and mesh processing are cleared.
        /// </summary>
        public IEnumerator CloseCintooProject()
        {
            CloseOpenProject();

            var manager = Manager;
            if (manager != null)
            {
                Listen(manager, false);
                manager.CloseProject();
            }

            // The blocking panel change is dispatched; one frame lets it happen.
            yield return null;
        }

        /// <summary>
        /// The workzone node with this id; an empty id means the opened (root) workzone, and is
        /// replaced by its id.
        /// </summary>
        public void GetWorkzoneNodeDataByID(ref string workzoneID, out WorkzoneNodeData workzoneNodeData)
        {
            if (string.IsNullOrEmpty(workzoneID))
            {
                workzoneID = RootWorkzoneID;
            }

            if (string.IsNullOrEmpty(workzoneID) || !_workzones.TryGetValue(workzoneID, out workzoneNodeData))
            {
                workzoneNodeData = null;
            }
        }

        /// <summary>
        /// Lets go of everything that refers to the Cintoo session before CintooManager releases it.
        /// </summary>
        public void ReleaseCintooPointers()
        {
            CloseOpenProject();

            var manager = Manager;
            if (manager != null)
            {
                Listen(manager, false);
            }
        }

        private void Listen(CintooManager manager, bool listen)
        {
            if (listen == _listening) return;

            if (listen)
            {
                manager.ProjectOpenedAction += OnProjectOpened;
                manager.ProjectErrorAction += OnProjectError;
            }
            else
            {
                manager.ProjectOpenedAction -= OnProjectOpened;
                manager.ProjectErrorAction -= OnProjectError;
            }

            _listening = listen;
        }

        /// <summary>
        /// May be called off the main thread, so the scene work is dispatched.
        /// </summary>
        private void OnProjectOpened(Workzone workzone)
        {
            MainThreadDispatcher.Instance.Call(() => HandleProjectOpened(workzone));
        }

        private void HandleProjectOpened(Workzone workzone)
        {
            CurrentWorkzone = workzone;
            RootWorkzoneID = _projectID;

            var workzoneNodeData = new WorkzoneNodeData(_projectID, _projectID);
            _workzones[_projectID] = workzoneNodeData;

            if (_meshPartProcessor != null)
            {
                _meshPartProcessor.StartProcessing();
            }

            ProjectOpened = true;
            LoadError = false;

            var manager = Manager;
            if (manager != null)
            {
                FetchingTags = true;
                StartCoroutine(manager.GetCintooTags(OnTagGroupsFetched));
            }
        }

        private void OnTagGroupsFetched(List<CintooTagGroup> tagGroups)
        {
            FetchingTags = false;

            if (tagGroups == null)
            {
                Debug.LogWarning("[Cintoo] The project's tag lists could not be fetched.");
                return;
            }

            ClearTagGroups();
            _tagGroups = tagGroups;
        }

        private void OnProjectError(string error)
        {
            Debug.LogError("[Cintoo] " + error);
            LoadError = true;
        }

        private void CloseOpenProject()
        {
            if (_meshPartProcessor != null)
            {
                _meshPartProcessor.StopProcessing();
            }

            ClearTagGroups();

            foreach (var workzone in _workzones.Values)
            {
                workzone.Clear();
            }
            _workzones.Clear();

            CurrentWorkzone = null;
            RootWorkzoneID = string.Empty;
            _projectID = string.Empty;
            ProjectOpened = false;
            FetchingTags = false;
        }

        private void ClearTagGroups()
        {
            foreach (var tagGroup in _tagGroups)
            {
                tagGroup.WorkzoneDisabled();
                foreach (var tag in tagGroup.Tags)
                {
                    tag.WorkzoneDisabled();
                }
                tagGroup.Clear();
            }
            _tagGroups = new List<CintooTagGroup>();
        }

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
        }

        private void OnDestroy()
        {
            ReleaseCintooPointers();
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
