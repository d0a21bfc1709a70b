/*
 * Shows a linked InteractionMenuRow while the pointer is over this object and hides it on exit or
 * disable. Muting stops hovering from showing or hiding the row. Always-on mode also mutes
 * hovering and keeps the row shown. LinkMenuRow has to be called before any pointer event, or
 * before disabling while unmuted, because those paths call the row directly.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using XR.External;
using XR.UI;
using TMPro;

namespace Solrelia.InteractionMenu
{
    public class HoverMenuRowBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] protected bool _isHoveredOver = false;
        public bool IsHovered { get { return _isHoveredOver; } }
        [SerializeField] protected bool _isMuted = false;
        public bool IsMuted { get { return _isMuted; } }
        [SerializeField] private bool _isAlwaysOn = false;
        [SerializeField] private bool _pointerDown = false;
        protected InteractionMenuRow _linkedMenuRow = null;
        public virtual void OnPointerEnter(PointerEventData eventData) {
            _isHoveredOver = true;
            if(!_isMuted) {
                _linkedMenuRow.ShowMenuRow();
            }
        }
        public virtual void OnPointerExit(PointerEventData eventData) {
            _isHoveredOver = false;
            if(!_isMuted) {
                _linkedMenuRow.HideMenuRow();
            }
        }
        public void LinkMenuRow(InteractionMenuRow rowToLink) {
            _linkedMenuRow = rowToLink;
        }
        /// <summary>
        /// Always-on also mutes hovering. If the pointer is over the object, the visible state is
        /// left alone; once always-on is switched off, the next pointer exit hides the row.
        /// </summary>
        public void SetAlwaysOnState(bool alwaysOn) {
            _isAlwaysOn = alwaysOn;
            _isMuted = alwaysOn;
            if(!_isHoveredOver) {
                if(alwaysOn) {
                    _linkedMenuRow.ShowMenuRow();
                } else {
                    _linkedMenuRow.HideMenuRow(false);
                }
            }
        }
        public void SetMuted(bool isMuted) {
            _isMuted = isMuted;
        }
        public void OnDisable() {
            _isHoveredOver = false;
            if(!_isMuted) {
                _linkedMenuRow.HideMenuRow(false);
            }
        }
    }
}
