/*
 * Base for guide image panels. Initialise shows the sprite in _image with its aspect kept, uses
 * the media item's name as the title, stores both for subclasses and returns an already completed
 * task.
 */
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using XR.General;
using XR.External;
using XR.UI;
namespace Tallafen.Guides.UI {
    public abstract class GuidesImagePanel : BasePanelBehaviour {
        [Header("Image Panel")]
        [SerializeField] protected Image _image;
        [SerializeField] private TMP_Text _titleText;
        protected Sprite _sprite;
        protected GuidesMediaItem _mediaItem;
        public virtual Task Initialise(Sprite sprite, GuidesMediaItem mediaItem, bool isLarge) {
            _mediaItem = mediaItem;
            _sprite = sprite;
            _image.sprite = sprite;
            _image.preserveAspect = true;
            _titleText.text = mediaItem.Name;

            return Task.FromResult(true);
        }
        public abstract void Maximise();
    }
}
