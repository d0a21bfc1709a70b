/*
 * VR image panel that runs the base setup, sizes its parts to the sprite and then turns on curved
 * UI rendering; it closes itself when destroyed.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using XR.UI;
using CurvedUI;
using UnityEngine.XR;
namespace Tallafen.Guides.UI {
    public class GuidesImagePanelVR : GuidesImagePanel {
        [Header("VR")]
        [SerializeField] private RectTransform _titleBar;
        [SerializeField] private CurvedUISettings _curvedUISettings;
        [Header("VR - Small Image Panel Only")]
        [SerializeField] private Image _secondaryImage;
        [SerializeField] private RectTransform _backgroundRect;
        /// <summary>
        /// Large panels stretch the title bar to the sprite's pixel width. Small panels set the
        /// background height to the sprite's pixel height and show the same sprite in
        /// _secondaryImage. The base call returns an already completed task, so not awaiting it
        /// loses nothing.
        /// </summary>
        public override Task Initialise(Sprite sprite, GuidesMediaItem mediaItem, bool isLarge) {
            base.Initialise(sprite, mediaItem, isLarge);
            if(isLarge) {
                _titleBar.sizeDelta = new Vector2(sprite.rect.width, _titleBar.sizeDelta.y);
            }
            if(!isLarge) {
                _backgroundRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, sprite.rect.height);
                _secondaryImage.sprite = sprite;
                _secondaryImage.preserveAspect = true;
            }

            _curvedUISettings.enabled = true;
            return Task.FromResult(true);
        }
        public override void Maximise() { 
        }

        private void Awake() {
            
        }
        private void Start() {
            
        }
        private void OnDestroy() {
            ClosePanel();
        }
    }
}
