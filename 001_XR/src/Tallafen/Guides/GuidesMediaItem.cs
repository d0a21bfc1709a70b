/*
 * Shows one image or video from the guide's media on a panel in the scene. InitialiseAsNew creates
 * data for the media index and builds the panel. It then places the item at the UI's spawn
 * position, with its forward axis pointing away from the camera, and saves that pose on the
 * current step. InitialiseFromData pairs with stored data instead and starts hidden. Both await
 * Setup, which reads the name, kind and sprite from the media data and instantiates an image or
 * video panel as a child. Visibility is set by switching the panel's game object on or off.
 */
using System;
using System.Threading.Tasks;
using Tallafen.Guides.UI;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// An image or video of the guide's media shown on a panel in the scene on the steps where it
    /// is visible.
    /// </summary>
    public class GuidesMediaItem : GuidesObject
    {
        /// <summary>
        /// At most one panel is set; either stays null when its prefab is missing, and the image
        /// panel also stays null when there is no sprite.
        /// </summary>
        public bool IsImage { get; private set; }
        public GuidesImagePanel ImagePanel { get; private set; }
        public GuidesVideoPanel VideoPanel { get; private set; }

        /// <summary>
        /// A media item the author has just added: shown where new panels appear, from the current
        /// step on.
        /// </summary>
        public async Task InitialiseAsNew(int mediaIndex)
        {
            ObjectType = GuideObjectType.MediaItem;
            // The data must exist before Setup, which reads the media through it.
            DataManager.CreateNewMediaItemData(this, mediaIndex);
            // Setup sets ActiveTransform, which the placement below uses.
            await Setup();

            if (GuidesUI.Instance != null)
            {
                ActiveTransform.position = GuidesUI.Instance.PanelSpawnPosition;
            }
            if (Camera.main != null)
            {
                ActiveTransform.rotation = Quaternion.LookRotation(ActiveTransform.position - Camera.main.transform.position, Vector3.up);
            }
            SaveData(_stepTracker.CurrentStep);

            _stepTracker.StartMonitoring(this);
            SetActiveState(true);
        }

        public async Task InitialiseFromData(int mediaIndex, int instanceIndex)
        {
            ObjectType = GuideObjectType.MediaItem;
            // Pairing comes before Setup, which looks up the media through this pairing.
            DataManager.PairWithData(this, mediaIndex, instanceIndex);
            await Setup();

            _stepTracker.StartMonitoring(this);
            // Starts hidden until a step is loaded.
            SetActiveState(false);
        }

        /// <summary>
        /// In auto playback a visible media item is given time to be seen.
        /// </summary>
        public override void LoadAStep(Guid stepId)
        {
            base.LoadAStep(stepId);
            // Checked after base.LoadAStep so that IsCurrentlyActive reflects the loaded step.
            if (IsCurrentlyActive && AutoPlayback.AutoPlaybackManager.Instance.IsAutoPlaybackMode)
            {
                AutoPlayback.AutoPlaybackManager.Instance.AddToActionsThisStep(this);
            }
        }

        public override void SetActiveState(bool active)
        {
            IsCurrentlyActive = active;
            // Hidden items stay visible in author mode when the hidden-objects setting is on.
            bool visible = active || (_guidesManager != null && _guidesManager.IsAuthorMode && GuidesSettings.Instance.HiddenObjectsVisible);
            if (ImagePanel != null) ImagePanel.gameObject.SetActive(visible);
            if (VideoPanel != null)
            {
                // The video is paused while its game object is still active, just before it is
                // hidden.
                if (!visible) VideoPanel.PauseVideo();
                VideoPanel.gameObject.SetActive(visible);
            }
        }

        private async Task Setup()
        {
            ObjectType = GuideObjectType.MediaItem;
            SetActiveTransform(transform);
            OriginalRotation = transform.rotation;

            var media = DataManager.GetMedia(this);
            Name = media.Name;
            IsImage = media.IsImage;
            Thumbnail = media.Sprite;
            // Also renames the Unity game object, not only the guide name.
            name = media.Name;

            var mediaManager = GuideMediaManager.Instance;
            if (IsImage)
            {
                // An image with no sprite gets no panel.
                if (mediaManager.ImagePanelPrefab != null && media.Sprite != null)
                {
                    ImagePanel = Instantiate(mediaManager.ImagePanelPrefab, transform);
                    await ImagePanel.Initialise(media.Sprite, this, false);
                }
            }
            else if (mediaManager.VideoPanelPrefab != null)
            {
                VideoPanel = Instantiate(mediaManager.VideoPanelPrefab, transform);
                await VideoPanel.Initialise(this);
            }
        }
    }
}
