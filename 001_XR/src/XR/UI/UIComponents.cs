/*
 * Collects small Unity UI components: abstract toggle and input-field wrappers with Unity and
 * TextMeshPro adapters, a three-state toggle presenter, colour helpers, a hover-driven popup menu,
 * a timed toast, a pointer-focus event relay and a horizontal text scroller. The popup menu fades
 * its CanvasGroup alpha with one coroutine that reads the _isShowing and _isHiding flags every
 * frame. Child menus keep their parent open through StayOpen and CanClose. The toast keeps its
 * coroutine handle to restart rather than overlap, and the scroller uses a flag so only one scroll
 * runs at a time.
 */
namespace XR.UI
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    using Utility;

    public abstract class BaseTSButton : MonoBehaviour, ITSToggle
    {
        /// <summary>
        /// interactable is abstract, while the other members are virtual no-ops, so a subclass
        /// overrides only what its control supports.
        /// </summary>
        public abstract bool interactable { get; set; }
        public virtual bool isOn { get; set; }
        public virtual void SetToggleState(bool isOn, bool isIgnorable = false) { }
        public virtual void SetIsOnWithoutNotify(bool isOn) { }
    }

    public class TSToggle : BaseTSButton
    {
        [SerializeField] private Toggle _toggle;

        public override bool interactable 
        {
            get => _toggle.interactable;
            set => _toggle.interactable = value; 
        }

        public override bool isOn 
        {
            get => _toggle.isOn;
            set => _toggle.isOn = value;
        }

        public override void SetToggleState(bool isOn, bool isIgnorable = false)
        {
            // Assigning isOn raises the Toggle's value-changed event, unlike SetIsOnWithoutNotify
            // below.
            _toggle.isOn = isOn;
        }

        public override void SetIsOnWithoutNotify(bool isOn)
        {
            _toggle.SetIsOnWithoutNotify(isOn);
        }
    }

    public class ThreeStateToggleHandler : MonoBehaviour
    {
        /// <summary>
        /// 0 or less means off, 1 means intermediate, and anything above 1 means on, as
        /// SetToggleVisuals interprets it.
        /// </summary>
        public int ToggleState 
        { 
            get; 
            private set; 
        }

        [SerializeField] private BaseTSButton _toggle;
        [SerializeField] private Image _toggleImage;
        [SerializeField] private Sprite _toggleIntermediateStateSprite;
        [SerializeField] private Sprite _toggleOnSprite;
        [SerializeField] private Sprite _toggleOffSprite;
        
        public bool interactable 
        { 
            get => _toggle.interactable; 
            set => _toggle.interactable = value; 
        }

        /// <summary>
        /// Updates state and sprite without notifying toggle listeners. State 1 turns the toggle on
        /// with the intermediate sprite, and 2 turns it on with the on sprite. State 0 turns it off
        /// and shows the off sprite only if one is assigned; otherwise the previous sprite stays.
        /// </summary>
        public void SetToggleVisuals(int state)
        {
            ToggleState = state;

            if (state > 0)
            {
                _toggle.SetIsOnWithoutNotify(true);
                _toggleImage.sprite = state == 1 ? _toggleIntermediateStateSprite : _toggleOnSprite;
            }
            else
            {
                if (_toggleOffSprite != null)
                {
                    _toggleImage.sprite = _toggleOffSprite;
                }

                _toggle.SetIsOnWithoutNotify(false);
            }
        }

        public void SetToggleVisuals(bool isOn)
        {
            // A bool maps to 2 or 0, never to the intermediate state.
            SetToggleVisuals(isOn ? 2 : 0);
        }
    }

    public static class UIHelpers
    {
        /// <summary>
        /// Takes RGB from the target and alpha from the current colour; e.g. current (1,1,1,0.5)
        /// and target (1,0,0,1) give (1,0,0,0.5).
        /// </summary>
        public static Color GetColorWithUnchangedAlpha(Color currentColour, Color targetColour)
        {
            return new Color(targetColour.r, targetColour.g, targetColour.b, currentColour.a);
        }

        public static Color GetColorWithAlpha(Color colour, float alpha)
        {
            return new Color(colour.r, colour.g, colour.b, alpha);
        }
    }

    public abstract class BaseTSInputField : MonoBehaviour
    {
        public abstract string text { get; set; }
        public abstract bool interactable { get; set; }

        public abstract void SetTextWithoutNotify(string text);
    }

    internal class TSInputField : BaseTSInputField
    {
        [SerializeField] private TMP_InputField _inputField;

        public override string text 
        { 
            get => _inputField.text; 
            set => _inputField.text = value; 
        }

        public override bool interactable 
        { 
            // interactable maps to the component's enabled flag, not to
            // TMP_InputField.interactable.
            get => _inputField.enabled; 
            set => _inputField.enabled = value;
        }

        public override void SetTextWithoutNotify(string text)
        {
            _inputField.SetTextWithoutNotify(text);
        }
    }

    [RequireComponent(typeof(CanvasGroup))]
    public class PopupMenuViewModel : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Invoked by SetOption with the chosen index before the menu closes.
        /// </summary>
        public Action<int> OnSetOption;

        [SerializeField] private Transform optionButtons;
        [SerializeField] private bool hasActiveButtons = true;
        [SerializeField] private PopupMenuViewModel parentMenu;
        /// <summary>
        /// Buttons switched off through SetButtonState; OnEnable keeps them non-interactable.
        /// </summary>
        private readonly HashSet<ButtonBehaviour> _inactiveButtons = new();

        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Index into _buttons of the current option, whose button OnEnable makes non-interactable.
        /// </summary>
        private int _activeOption;
        /// <summary>
        /// True while Show or a child menu (via StayOpen) holds the menu open, so a pointer exit
        /// alone doesn't hide it.
        /// </summary>
        private bool _mouseOverActivator;
        private bool _isMouseOver;
        private bool _isShowing;
        private bool _isHiding;
        private bool _isAnimating;
        private ButtonBehaviour[] _buttons;

        private void Awake()
        {
            // The menu starts fully transparent; Show fades it in.
            _canvasGroup = GetComponent<CanvasGroup>();
            _canvasGroup.alpha = 0f;

            var buttons = new List<ButtonBehaviour>();
            // Only children active at Awake are collected, so indices count active buttons only;
            // e.g. children A, inactive B and C give A at 0 and C at 1.
            for (var i = 0; i < optionButtons.childCount; i++)
            {
                var button = optionButtons.GetChild(i).GetComponent<ButtonBehaviour>();
                if (button != null && button.gameObject.activeSelf) 
                {
                    buttons.Add(button);
                }
            }

            _buttons = buttons.ToArray();
        }

        private void OnEnable()
        {
            if (hasActiveButtons)
            {
                for (var i = 0; i < _buttons.Length; i++)
                {
                    if (_buttons[i] == null)
                    {
                        continue;
                    }

                    _buttons[i].interactable = !_inactiveButtons.Contains(_buttons[i]) && i != _activeOption;
                }
            }
        }

        private void OnDisable()
        {
            // Coroutines stop when the object is deactivated, so the flags are reset here;
            // otherwise _isAnimating could stay true and block every later fade.
            _isAnimating = false;
            _mouseOverActivator = false;
            _isMouseOver = false;
            _isShowing = false;
            _isHiding = false;
            _canvasGroup.alpha = 0f;
        }

        public void Show(int activeOption)
        {
            // Flags are set before activation so OnEnable sees the new active option; the
            // coroutine starts only if none is running, since a running one picks up the flags
            // each frame.
            _activeOption = activeOption;
            _isHiding = false;
            _isShowing = true;
            _mouseOverActivator = true;
            gameObject.SetActive(true);

            if (_isAnimating == false)
            {
                StartCoroutine(AnimateAlpha());
            }
        }

        public void Hide(bool isForced = false)
        {
            _mouseOverActivator = false;
            // Unless forced, the menu stays while the pointer is over it; the later OnPointerExit
            // hides it because _mouseOverActivator is now false.
            if (isForced == true 
               || _isMouseOver == false)
            {
                _isMouseOver = false;
                _isShowing = false;
                _isHiding = true;

                if (_isAnimating == false)
                {
                    StartCoroutine(AnimateAlpha());
                }
            }
        }

        public void SetOption(int option)
        {
            // Closes at once without fading: alpha is zeroed and the object deactivated, which
            // also stops any running fade.
            OnSetOption?.Invoke(option);

            if ((_canvasGroup != null) == true) 
            {
                _canvasGroup.alpha = 0f;
            }

            _isShowing = false;
            _isHiding = false;
            gameObject.SetActive(false);
        }

        public void SetButtonState(ButtonBehaviour button, bool isActive)
        {
            if (isActive == true)
            {
                // Re-activating a button that was never marked inactive leaves it alone, so the
                // current option's button stays disabled.
                if (_inactiveButtons.Contains(button))
                {
                    _inactiveButtons.Remove(button);
                    button.interactable = true;
                }
            }
            else
            {
                _inactiveButtons.Add(button);
                button.interactable = false;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isMouseOver = true;
            // Entering reverses a fade-out in progress; the coroutine starts only when the object
            // is active in the hierarchy, because StartCoroutine fails on inactive objects.
            if (_isHiding || _isShowing == false)
            {
                _isHiding = false;
                _isShowing = true;

                if ((_isAnimating == false)
                   && (gameObject.activeInHierarchy))
                {
                    StartCoroutine(AnimateAlpha());
                }
            }

            if (parentMenu != null)
            {
                parentMenu.StayOpen();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isMouseOver = false;
            // The menu hides only if no opener holds it open; the parent is then told it may close
            // if the pointer has left it too.
            if (_mouseOverActivator == false)
            {
                _isShowing = false;
                _isHiding = true;

                if (_isAnimating == false && gameObject.activeInHierarchy)
                {
                    StartCoroutine(AnimateAlpha());
                }
            }

            if (parentMenu != null)
            {
                parentMenu.CanClose();
            }
        }
        
        /// <summary>
        /// Alpha moves by 2 per second, so a full fade takes about 0.5 s (roughly 0.033 per frame
        /// at 60 fps). The flags are re-read every frame, so direction can reverse mid-fade.
        /// Reaching zero deactivates the object, which ends this coroutine and triggers OnDisable.
        /// </summary>
        private IEnumerator AnimateAlpha()
        {
            _isAnimating = true;

            while (_isHiding || _isShowing)
            {
                yield return null;

                if (_isHiding)
                {
                    _canvasGroup.alpha -= Time.deltaTime * 2;
                    if (_canvasGroup.alpha <= 0)
                    {
                        _canvasGroup.alpha = 0;
                        _isHiding = false;
                        gameObject.SetActive(false);
                    }
                }
                else if (_isShowing)
                {
                    _canvasGroup.alpha += Time.deltaTime * 2;
                    if (_canvasGroup.alpha >= 1)
                    {
                        _canvasGroup.alpha = 1;
                        _isShowing = false;
                    }
                }
            }

            _isAnimating = false;
        }

        private void StayOpen()
        {
            // Called by a child menu on pointer enter; holds this menu open and reverses any
            // fade-out.
            _mouseOverActivator = true;
            if (_isHiding || !_isShowing)
            {
                _isHiding = false;
                _isShowing = true;

                if (!_isAnimating)
                {
                    StartCoroutine(AnimateAlpha());
                }
            }
        }

        private void CanClose()
        {
            // Called by a child menu on pointer exit; if the pointer isn't over this menu either,
            // it runs the exit path with null event data, which OnPointerExit never reads.
            _mouseOverActivator = false;
            if (!_isMouseOver)
            {
                OnPointerExit(null);
            }
        }
    }

    public abstract class BaseTSTooltip : MonoBehaviour
    {
        public abstract void ShowTooltip(string tip);
        public abstract void HideTooltip();
    }

    public class BaseToastPopup : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Image _image;
        [SerializeField] private TMP_Text _messageText;
        [SerializeField] private float _timeToShow = 1f;

        /// <summary>
        /// Handle to the running fade, so a new Show restarts the sequence instead of overlapping
        /// it.
        /// </summary>
        private Coroutine _popupCoroutine;

        public virtual void Show(Sprite image, string message)
        {
            if (_popupCoroutine != null)
            {
                StopCoroutine(_popupCoroutine);
            }

            _image.sprite = image;
            _messageText.text = message;
            // Alpha is zeroed before activation, so the popup doesn't flash at its previous
            // opacity.
            _canvasGroup.alpha = 0;
            gameObject.EnsureActive();
            _popupCoroutine = StartCoroutine(FadeInWaitFadeOutAndClose());
        }

        /// <summary>
        /// Fades in over about 0.5 s with alpha = t², where t rises by 2 per second (t 0.5 gives
        /// alpha 0.25). It then holds for _timeToShow seconds and fades out over about 1 s as t
        /// falls by 1 per second, before calling DeactivateParentHierarchy.
        /// </summary>
        private IEnumerator FadeInWaitFadeOutAndClose()
        {
            var waitTimer = 0f;
            do
            {
                _canvasGroup.alpha = waitTimer * waitTimer;
                yield return null;
                waitTimer += Time.deltaTime * 2f;
            } while (waitTimer < 1f);

            // The loop exits before writing its final step, leaving alpha below 1, so it is
            // snapped to fully visible.
            _canvasGroup.alpha = 1f;

            yield return new WaitForSeconds(_timeToShow);

            waitTimer = 1f;
            do
            {
                _canvasGroup.alpha = waitTimer * waitTimer;
                yield return null;
                waitTimer -= Time.deltaTime;
            } while (waitTimer > 0f);

            gameObject.DeactivateParentHierarchy();
            _popupCoroutine = null;
        }
    }

    public class ToastPopup : BaseToastPopup
    {
        private CameraViewFollowerBehaviour _followBehaviour;

        public override void Show(Sprite image, string message)
        {
            base.Show(image, message);
            // _followBehaviour comes from GetComponent on this GameObject in Awake, and is
            // positioned after base.Show has activated the object.
            _followBehaviour.SetInitialPosition();
        }
        private void Awake()
        {
            _followBehaviour = GetComponent<CameraViewFollowerBehaviour>();
        }
    }

    public class UIFocusBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private UnityEngine.Events.UnityEvent OnFocusEnter = new();
        [SerializeField] private UnityEngine.Events.UnityEvent OnFocusExit = new();

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Events already marked used by another handler are ignored.
            if (eventData.used == false)
            {
                OnFocusEnter?.Invoke();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (eventData.used == false)
            {
                OnFocusExit?.Invoke();
            }
        }
    }

    /// <summary>
    /// Used to implement horizontal text scrolling that is only enabled after a certain amount of text.
    /// </summary>
	/// <example>
    ///     This example assumes the text object is a child to the object that has the mask component.
    ///     <code>
    ///         GetComponentInChildren<HorizontalTextScroller>().SetTextScrollingActive(true);
    ///     </code>
    /// </example>
    public class HorizontalTextScroller : MonoBehaviour
    {
        [SerializeField] private RectTransform _textToScrollRect;
        [SerializeField] private float _scrollSpeed = 1f;
        [SerializeField] private float _minSizeToScroll = 1f;
        [SerializeField] private bool _allowZeroSize = true;

        private bool _textScrollingActive;
        private bool _currentlyScrolling;

        public void SetTextScrollingActive(bool active)
        {
            // A zero minimum with zero size disallowed is replaced by this object's own rect
            // width, so text scrolls only when wider than its container. Calling with true while a
            // scroll is running starts a coroutine that exits at once.
            if (_minSizeToScroll == 0 && !_allowZeroSize)
            {
                _minSizeToScroll = GetComponent<RectTransform>().rect.width;
            }

            _textScrollingActive = active;
            if (active)
            {
                StartCoroutine(ScrollText());
            }
        }

        public void SetMinSizeToScroll(float minSize)
        {
            _minSizeToScroll = minSize;
        }

        /// <summary>
        /// Waits 1 s, then moves the text left by _scrollSpeed units per second. Once width plus x
        /// falls below -5, it snaps back to the start and pauses 1 s. E.g. width 200 from x 0
        /// resets when x drops below -205. Turning scrolling off restores the start position.
        /// </summary>
        private IEnumerator ScrollText()
        {
            if (_currentlyScrolling)
            {
                yield break;
            }

            // Text narrower than the minimum doesn't scroll at all.
            if (_textToScrollRect.sizeDelta.x < _minSizeToScroll)
            {
                yield break;
            }

            _currentlyScrolling = true;
            var startPos = _textToScrollRect.anchoredPosition;
            yield return new WaitForSeconds(1f);

            do
            {
                _textToScrollRect.anchoredPosition = new Vector2(_textToScrollRect.anchoredPosition.x - _scrollSpeed * Time.deltaTime, startPos.y);
                if (_textToScrollRect.sizeDelta.x + _textToScrollRect.anchoredPosition.x < -5)
                {
                    _textToScrollRect.anchoredPosition = startPos;
                    yield return new WaitForSeconds(1f);
                }

                yield return null;
            } while (_textScrollingActive);

            _textToScrollRect.anchoredPosition = startPos;
            _currentlyScrolling = false;
        }
    }
}
