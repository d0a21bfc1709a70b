/*
 * Author-mode asset library. It builds one thumbnail per CAD model, animated model, server media
 * item, shape, tool type and point cloud into a single list, then shows one category tab at a time
 * by filtering that list. Thumbnails are created one after another, and most are awaited until
 * loaded, so they join the list in a fixed order. When loading ends, the first tab that has
 * content is chosen. Tab buttons for empty categories are disabled and greyed. The first instance
 * is reachable through Instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XR.General;
using Solrelia.PointClouds;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    public class MediaPanel : GuidesBasePanel, IHandheldMenuPanel, IStepMonitor
    {
        /// <summary>
        /// One value per tab. ShowPanel maps each value to the Thumbnail.Type it displays.
        /// </summary>
        private enum ActivePanel { Models, Animated, Media, Shapes, Tools, PointClouds }

        [Header("UI Elements")]
        [SerializeField] private ProgressPanelViewModel _progressPanelVM;

        [Header("Buttons")]
        [SerializeField] private Button _showMediaButton;
        [SerializeField] private Button _showAnimatedButton;
        [SerializeField] private Button _showModelsButton;
        [SerializeField] private Button _showShapesButton;
        [SerializeField] private Button _showToolsButton;
        [SerializeField] private Button _showPointCloudsButton;

        [Header("Toggles")]
        [SerializeField] private Toggle _assemblyToggle;
        [SerializeField] private Toggle _cadPositionToggle;
        [SerializeField] private Toggle _deleteModeToggle;

        [Header("Point Clouds")]
        [SerializeField] private GameObject _pointCloudOverlay;

        [Header("Container Gameobjects")]
        [SerializeField] private GameObject _thumbnailContainer;

        [Header("Prefabs")]
        [SerializeField] private GameObject _thumbnailPrefab;

        [Header("VR Only")]
        [SerializeField] private AuthorMenu _authorMenu;
        [SerializeField] private HandheldMenuPanelButton _handheldMenuPanelButton;

        [Header("RE Only")]
        [SerializeField] private GameObject _addMediaButton;

        private GuidesManager _guidesManager;
        private ShapesManager _shapesManager;
        /// <summary>
        /// Holds every thumbnail created, of all types. Tabs never rebuild it, they only toggle
        /// which entries are active.
        /// </summary>
        private readonly List<Thumbnail> _allThumbnails = new List<Thumbnail>();

        private ActivePanel _activePanel;

        /// <summary>
        /// Set only after every thumbnail is built and the first tab is chosen. Initialise checks
        /// it before populating again.
        /// </summary>
        private bool _thumbnailsLoaded;

        public static MediaPanel Instance { get; private set; }
        public Toggle AssemblyToggle => _assemblyToggle;
        public Toggle CADPositionToggle => _cadPositionToggle;
        public Toggle DeleteModeToggle => _deleteModeToggle;

        public bool IsActive => gameObject.activeSelf;
        public AuthorMenu AuthorMenu => _authorMenu;
        public HandheldMenuPanelButton HandheldMenuPanelButton => _handheldMenuPanelButton;

        #region Public Functions
        public void LoadAStep(Guid stepId)
        {
            // The add-media button exists only outside VR and appears only in author mode.
            if (!PlatformHandler.IsVR)
            {
                _addMediaButton.SetActive(GuidesManager.Instance.IsAuthorMode);
            }
        }

        public void UnloadAStep(Guid stepId)
        {
        }

        public void SetPanelActiveState(bool active)
        {
            // Delete mode is switched off on every open and close, so it never carries over into
            // the next session.
            _deleteModeToggle.isOn = false;

            if (active)
            {
                ShowPanel();

                if (PlatformHandler.IsVR)
                {
                    HandheldMenuPanelButton.PanelOpened(this);
                }
            }
            else
            {
                ClosePanel();
            }
        }

        public void PointCloudCheck()
        {
            // Does nothing unless the point-cloud tab is showing. It then re-filters the list and
            // has each thumbnail re-check whether it can be used.
            if (_activePanel == ActivePanel.PointClouds)
            {
                foreach (var thumb in _allThumbnails)
                {
                    thumb.gameObject.SetActive(thumb.ThumbnailType == Thumbnail.Type.PointCloud);
                    thumb.CheckPointCloudThumbInteractability();
                }
            }
        }

        public void ShowProgressPanel(string objectName)
        {
            // Resets the bar to 0 before showing the loading message, so a new load never starts
            // from the last value.
            _progressPanelVM.SetProgress(0f, false);
            _progressPanelVM.ShowProgress($"Loading {objectName}...");
        }

        public void HideProgressPanel()
        {
            // Only reports progress of 1f to the view model. This method does not deactivate the
            // panel's GameObject.
            _progressPanelVM.SetProgress(1f);
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Scans the whole list and builds a new list on every call. It returns an empty list when
        /// nothing matches, so callers test Count.
        /// </summary>
        private List<Thumbnail> GetThumbnailsOfType(Thumbnail.Type thumbType)
        {
            var thumbsMatching = new List<Thumbnail>();

            foreach (var thumb in _allThumbnails)
            {
                if (thumb.ThumbnailType == thumbType)
                {
                    thumbsMatching.Add(thumb);
                }
            }

            return thumbsMatching;
        }

        /// <summary>
        /// Turns the CAD toggle on or off as a whole: input, check graphic, 50% alpha when disabled
        /// and its ButtonBehaviour. The toggle must also carry a CanvasGroup and a ButtonBehaviour,
        /// or GetComponent returns null and this throws.
        /// </summary>
        private void SetCADToggleEnabled(bool enabled)
        {
            _cadPositionToggle.enabled = enabled;
            _cadPositionToggle.graphic.enabled = enabled;
            _cadPositionToggle.GetComponent<CanvasGroup>().alpha = enabled ? 1 : 0.5f;
            _cadPositionToggle.GetComponent<ButtonBehaviour>().enabled = enabled;
        }

        /// <summary>
        /// async void: the caller gets control back at the first await, and the rest runs over
        /// later frames. Each awaited thumbnail is polled every 100 ms until ThumbnailLoaded, so
        /// only one loads at a time and the list order follows creation order.
        /// </summary>
        private async void PopulateThumbnails()
        {
            for (var i = 0; i < _guidesManager.DataManager.Models.Count; i++)
            {
                // Models without a CAD file get no thumbnail. The index i passed on is still the
                // position in DataManager.Models, so a thumbnail keeps pointing at its own model
                // even when earlier ones are skipped.
                if (_guidesManager.DataManager.Models[i].CADFile != null)
                {
                    var modelThumb = Instantiate(_thumbnailPrefab, _thumbnailContainer.transform).GetComponent<Thumbnail>();
                    modelThumb.Initialise(Thumbnail.Type.Model, i);

                    while (!modelThumb.ThumbnailLoaded)
                    {
                        await Task.Delay(100);
                    }

                    _allThumbnails.Add(modelThumb);

                    // An animated thumbnail uses the same model index and is added straight after
                    // its model's thumbnail.
                    if (_guidesManager.DataManager.Models[i].CADFile.HasAnimationExperience)
                    {
                        var animatedObject = Instantiate(_thumbnailPrefab, _thumbnailContainer.transform);
                        var animatedThumb = animatedObject.GetComponent<Thumbnail>();
                        animatedThumb.Initialise(Thumbnail.Type.Animated, i);


                        while (!animatedThumb.ThumbnailLoaded)
                        {
                            await Task.Delay(100);
                        }

                        _allThumbnails.Add(animatedThumb);
                    }
                }
            }

            for (var i = 0; i < _guidesManager.DataManager.Media.Count; i++)
            {
                // Media entries are added only if they exist on the server, and they keep their
                // original index in the same way as models.
                if(_guidesManager.DataManager.MediaExistsOnServer(i))
                {
                    var mediaThumb = Instantiate(_thumbnailPrefab, _thumbnailContainer.transform).GetComponent<Thumbnail>();
                    mediaThumb.Initialise(Thumbnail.Type.Media, i);

                    while (!mediaThumb.ThumbnailLoaded)
                    {
                        await Task.Delay(100);
                    }

                    _allThumbnails.Add(mediaThumb);
                }
            }


            foreach (var shape in _shapesManager.ShapeLibrary)
            {
                var shapeObj = shape.Value;
                var shapeThumbnail = Instantiate(_thumbnailPrefab, _thumbnailContainer.transform).GetComponent<Thumbnail>();

                // Shape and tool thumbnails are set up from objects in memory and are added
                // without waiting for a load.
                shapeThumbnail.Initialise(shapeObj);
                _allThumbnails.Add(shapeThumbnail);
            }

            // One tool thumbnail for each value of ActivatorType.
            foreach (ActivatorType toolType in Enum.GetValues(typeof(ActivatorType)))
            {
                var toolObj = Instantiate(_thumbnailPrefab, _thumbnailContainer.transform).GetComponent<Thumbnail>();

                toolObj.Initialise(toolType);
                _allThumbnails.Add(toolObj);
            }

            for (var i = 0; i < PointCloudManager.Instance.PointCloudFiles.Length; i++)
            {
                var pccThumb = Instantiate(_thumbnailPrefab, _thumbnailContainer.transform).GetComponent<Thumbnail>();

                pccThumb.Initialise(Thumbnail.Type.PointCloud, i);

                while (!pccThumb.ThumbnailLoaded)
                {
                    await Task.Delay(100);
                }

                _allThumbnails.Add(pccThumb);
            }

            // The starting tab goes to models, then media, then shapes. For example, with no CAD
            // models and two server media items, the Media tab opens. Shapes is the fallback even
            // when it is empty.
            if (GetThumbnailsOfType(Thumbnail.Type.Model).Count > 0)
            {
                ShowPanel(ActivePanel.Models);
            }
            else if(GetThumbnailsOfType(Thumbnail.Type.Media).Count > 0)
            {
                ShowPanel(ActivePanel.Media);
            }
            else
            {
                ShowPanel(ActivePanel.Shapes);
            }

            _thumbnailsLoaded = true;
        }

        private void ShowPanel(ActivePanel panelToShow)
        {
            // Every thumbnail is hidden first. The matching case then turns on only those whose
            // type fits the chosen tab.
            foreach (var thumb in _allThumbnails)
            {
                thumb.gameObject.SetActive(false);
            }

            switch (panelToShow)
            {
                case ActivePanel.Media:
                    foreach (var thumb in _allThumbnails)
                    {
                        thumb.gameObject.SetActive(thumb.ThumbnailType == Thumbnail.Type.Media);
                    }

                    break;

                case ActivePanel.Models:
                    foreach (var thumb in _allThumbnails)
                    {
                        thumb.gameObject.SetActive(thumb.ThumbnailType == Thumbnail.Type.Model);
                    }

                    break;

                case ActivePanel.Animated:
                    foreach (var thumb in _allThumbnails)
                    {
                        thumb.gameObject.SetActive(thumb.ThumbnailType == Thumbnail.Type.Animated);
                    }

                    break;

                case ActivePanel.Shapes:
                    foreach (var thumb in _allThumbnails)
                    {
                        thumb.gameObject.SetActive(thumb.ThumbnailType == Thumbnail.Type.Shape);
                    }

                    break;

                case ActivePanel.Tools:
                    {
                        foreach (var thumb in _allThumbnails)
                        {
                            thumb.gameObject.SetActive(thumb.ThumbnailType == Thumbnail.Type.Tool);
                        }
                    }

                    break;

                case ActivePanel.PointClouds:
                    foreach (var thumb in _allThumbnails)
                    {
                        thumb.gameObject.SetActive(thumb.ThumbnailType == Thumbnail.Type.PointCloud);
                        // Point-cloud thumbnails re-check whether they can be used each time this
                        // tab opens.
                        thumb.CheckPointCloudThumbInteractability();
                    }

                    break;
            }

            // The assembly and CAD-position toggles apply only to models, so they show only on
            // that tab.
            _assemblyToggle.gameObject.SetActive(panelToShow == ActivePanel.Models);
            _cadPositionToggle.gameObject.SetActive(panelToShow == ActivePanel.Models);
            // Only the model, animated, media and point-cloud buttons depend on content. Each
            // needs at least one thumbnail of its type and is greyed when disabled. The shape and
            // tool buttons are never disabled here.
            _showModelsButton.enabled = GetThumbnailsOfType(Thumbnail.Type.Model).Count > 0;
            _showAnimatedButton.enabled = GetThumbnailsOfType(Thumbnail.Type.Animated).Count > 0;
            _showMediaButton.enabled = GetThumbnailsOfType(Thumbnail.Type.Media).Count > 0;
            _showPointCloudsButton.enabled = GetThumbnailsOfType(Thumbnail.Type.PointCloud).Count > 0;
            _showModelsButton.targetGraphic.color = _showModelsButton.enabled ? Color.white : Color.grey;
            _showAnimatedButton.targetGraphic.color = _showAnimatedButton.enabled ? Color.white : Color.grey;
            _showMediaButton.targetGraphic.color = _showMediaButton.enabled ? Color.white : Color.grey;
            _showPointCloudsButton.targetGraphic.color = _showPointCloudsButton.enabled ? Color.white : Color.grey;
            // Recorded last; PointCloudCheck reads this to tell whether the point-cloud tab is
            // current.
            _activePanel = panelToShow;
        }

        /// <summary>
        /// Runs once from Start. Each call would add another listener to every button.
        /// </summary>
        private void AddButtonListeners()
        {
            _showMediaButton.onClick.AddListener(() => ShowPanel(ActivePanel.Media));
            _showModelsButton.onClick.AddListener(() => ShowPanel(ActivePanel.Models));
            _showAnimatedButton.onClick.AddListener(() => ShowPanel(ActivePanel.Animated));
            _showShapesButton.onClick.AddListener(() => ShowPanel(ActivePanel.Shapes));
            _showToolsButton.onClick.AddListener(() => ShowPanel(ActivePanel.Tools));
            _showPointCloudsButton.onClick.AddListener(() => ShowPanel(ActivePanel.PointClouds));
        }

        public override void Initialise()
        {
            // Managers are cached here, and PopulateThumbnails relies on these fields.
            _guidesManager = GuidesManager.Instance;
            _shapesManager = ShapesManager.Instance;

            if (_guidesManager.IsAuthorMode)
            {
                if (!_thumbnailsLoaded)
                {
                    // Not awaited. base.Initialise below hides the panel while thumbnails are
                    // still loading in the background.
                    PopulateThumbnails();
                }
            }

            base.Initialise();
        }
        #endregion

        #region Monobehaviour Callbacks

        private void Awake()
        {
            // The first MediaPanel becomes Instance. Later copies stay alive but do not replace
            // it.
            if (Instance == null)
            {
                Instance = this;
            }
        }

        private void Start()
        {
            _progressPanelVM.gameObject.SetActive(false);
            _assemblyToggle.isOn = false;
            _cadPositionToggle.isOn = false;
            _pointCloudOverlay.SetActive(false);

            AddButtonListeners();
            // Starts with the CAD-position toggle usable and at full opacity.
            SetCADToggleEnabled(true);
            InitialisePanel();
        }

        protected override void OnDestroy()
        {
            // Removes this panel from StepTracker's monitors so no step callbacks reach it after
            // it is destroyed.
            StepTracker.Instance.StopMonitoring(this);
            base.OnDestroy();
        }
        #endregion
    }
}
