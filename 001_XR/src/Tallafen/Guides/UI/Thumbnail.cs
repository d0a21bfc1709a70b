/*
 * Represents one entry of the author's media panel and adds the matching object to the guide when
 * it is picked. One of three Initialise overloads sets the entry's type together with the index,
 * shape or activator type it needs, then Show writes the name and sprite and marks the entry
 * loaded. Awake hooks OnClicked to the button. OnClicked acts only in author mode with delete mode
 * off, and chooses the model, media, shape, tool or point cloud manager by type.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// An entry of the author's media panel: a model, animated model, media file, shape, tool
    /// activator or point cloud that can be added to the guide. Picking it adds one to the scene.
    /// </summary>
    public class Thumbnail : MonoBehaviour
    {
        /// <summary>
        /// The type decides both which Initialise overload is used and which branch OnClicked
        /// takes.
        /// </summary>
        public enum Type
        {
            Model,
            Animated,
            Media,
            Shape,
            Tool,
            PointCloud
        }

        [SerializeField] private Image _image;
        [SerializeField] private TMP_Text _nameText;
        [SerializeField] private Button _button;

        /// <summary>
        /// Used by the Model, Animated, Media and PointCloud types; _shape and _activatorType serve
        /// only the Shape and Tool types.
        /// </summary>
        private int _index;
        private Shape _shape;
        private ActivatorType _activatorType;

        public Type ThumbnailType { get; private set; }
        /// <summary>
        /// Set only in Show, after the name and sprite are written.
        /// </summary>
        public bool ThumbnailLoaded { get; private set; }

        /// <summary>
        /// A model, animated model or media file of the guide, or a point cloud file, by index.
        /// </summary>
        public void Initialise(Type type, int index)
        {
            ThumbnailType = type;
            _index = index;
            var dataManager = GuidesManager.Instance.DataManager;

            switch (type)
            {
                // Model and Animated read the same model list; the animated entry gets "
                // (Animated)" after its name.
                case Type.Model:
                case Type.Animated:
                    var model = dataManager.Models[index];
                    Show(type == Type.Animated ? model.Name + " (Animated)" : model.Name,
                         model.Sprite != null ? model.Sprite : model.CADFile != null ? model.CADFile.ImageSprite : null);
                    break;
                case Type.Media:
                    var media = dataManager.Media[index];
                    Show(media.Name, media.Sprite);
                    break;
                case Type.PointCloud:
                    var pointCloud = GuideModelsManager.Instance.GetPointCloudFile(index);
                    Show(pointCloud.Name, pointCloud.ImageSprite);
                    break;
                // Shape or Tool passed to this overload has nothing to look up, so only the type
                // name shows.
                default:
                    Show(type.ToString(), null);
                    break;
            }
        }

        public void Initialise(Shape shape)
        {
            ThumbnailType = Type.Shape;
            _shape = shape;
            Show(shape.Name, shape.Sprite);
        }

        public void Initialise(ActivatorType activatorType)
        {
            ThumbnailType = Type.Tool;
            _activatorType = activatorType;
            // The activator type name is the label; without a Toolbox the image stays empty.
            Show(activatorType.ToString(), Toolbox.Instance != null ? Toolbox.Instance.ToolSprite(activatorType) : null);
        }

        /// <summary>
        /// A point cloud can only be added while no other point cloud is being read.
        /// </summary>
        public void CheckPointCloudThumbInteractability()
        {
            if (ThumbnailType != Type.PointCloud || _button == null)
            {
                return;
            }
            // The button is enabled exactly while the point cloud reader is idle; other types are
            // left as they are.
            _button.interactable = GuideModelsManager.Instance.PointCloudReaderIdle;
        }

        private void Show(string thumbnailName, Sprite sprite)
        {
            if (_nameText != null) _nameText.text = thumbnailName;
            if (_image != null)
            {
                _image.sprite = sprite;
                // Keeps the sprite's proportions inside the image rect.
                _image.preserveAspect = true;
            }
            ThumbnailLoaded = true;
        }

        /// <summary>
        /// Adds what the thumbnail stands for to the guide (author mode, not in delete mode).
        /// </summary>
        private async void OnClicked()
        {
            var guidesManager = GuidesManager.Instance;
            if (guidesManager == null || !guidesManager.IsAuthorMode || MediaPanel.Instance.DeleteModeToggle.isOn)
            {
                return;
            }

            switch (ThumbnailType)
            {
                case Type.Model:
                    // -1 is passed as the second argument to both loaders; for models, the third
                    // argument is true when the assembly toggle is off.
                    GuideModelsManager.Instance.LoadModel(_index, -1, !MediaPanel.Instance.AssemblyToggle.isOn);
                    break;
                case Type.Animated:
                    GuideModelsManager.Instance.LoadAnimatedModel(_index, -1);
                    break;
                case Type.Media:
                    var item = await GuideMediaManager.Instance.AddMediaItem(_index);
                    // The info panel opens only if a media item was created.
                    if (item != null) AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(item, true);
                    break;
                case Type.Shape:
                    var shape = ShapesManager.Instance.LoadNewShape(_shape);
                    AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(shape, true);
                    break;
                case Type.Tool:
                    var activator = Toolbox.Instance.CreateNewToolActivator(_activatorType);
                    AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(activator, true);
                    // A new activator changes the tool requirements, so the step panel's list is
                    // rewritten.
                    if (GuidesUI.StepPanel != null) GuidesUI.StepPanel.WriteActionsRequiredPanel();
                    break;
                case Type.PointCloud:
                    GuideModelsManager.Instance.LoadNewPointCloud(_index);
                    MediaPanel.Instance.PointCloudCheck();
                    break;
            }
        }

        private void Awake()
        {
            // Falls back to a Button on the same object when none is assigned.
            if (_button == null) _button = GetComponent<Button>();
            if (_button != null) _button.onClick.AddListener(OnClicked);
        }
    }
}
