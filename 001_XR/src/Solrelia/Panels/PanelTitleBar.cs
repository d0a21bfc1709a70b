/*
 * Drives a panel's title bar: it mirrors the linked panel's name, icon and close button, forwards
 * minimise presses, and handles locking by moving the panel root between two parents.
 * Initialisation waits until a panel behaviour is linked. It then caches the collider and
 * RectTransform and, if the bar is resizeable, starts a coroutine that keeps a BoxCollider sized
 * to the bar's width. Subscribers to PanelLockStateToggleChanged, such as list rows, hear each
 * lock change after the re-parenting is done.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Panels
{
    public class PanelTitleBar : MonoBehaviour
    {
        #region Inspector Variables
        [SerializeField] private Transform _panelRoot;
        [SerializeField] private BasePanelBehaviour _linkedPanelBehaviour;
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private Image _iconImage;
        [SerializeField] private Button _closeButton;
        [SerializeField] private Toggle _lockToggle;
        [SerializeField] private Sprite _defaultPanelIconSprite;

        [Header("Resize Variables")]
        [SerializeField] private bool _resizeable;
        [SerializeField] private RectTransform _widthControlTransform;
        [SerializeField] private int _bboxOffsetY;
        [SerializeField] private int _extraButtonSpace;
        #endregion

        #region Private Variables
        private BoxCollider _interactionZone;
        private RectTransform _thisRect;

        private bool _started = false;

        private Vector2 _previousSizeDelta = Vector2.zero;
        #endregion

        /// <summary>
        /// Raised at the end of SetLockedState with the new locked value.
        /// </summary>
        public Action<bool> PanelLockStateToggleChanged;
        #region Public Variables

        private bool _hasInitialised;

        private bool _isLocked;

        public Transform PanelRoot { get => _panelRoot; set => _panelRoot = value; }

        public Toggle LockToggle { get => _lockToggle; }
        #endregion


        #region Initialisation
        private void Initialise()
        {
            if (!_hasInitialised)
            {
                // Returns without setting _hasInitialised, so a later LinkPanelBehaviour call can
                // run the whole setup again.
                if(_linkedPanelBehaviour == null)
                {
                    Debug.LogError("Attempted to initialise PanelTitleBar with no linked panel behaviour");
                    return;
                }

                UpdateAppearance();

                _interactionZone = GetComponent<BoxCollider>();
                _thisRect = GetComponent<RectTransform>();

                // Set before BeginResizing, which does nothing while it is false; this also makes
                // the OnEnable call a no-op until initialisation has happened.
                _started = true;

                if (_resizeable)
                    BeginResizing();

                _hasInitialised = true;
            }
        }
        #endregion


        #region Public Methods
        /// <summary>
        /// Assign the new linked behaviour and refresh visuals
        /// </summary>
        public void LinkPanelBehaviour(BasePanelBehaviour panelBehaviour)
        {
            // Set the linked behaviour and attempt to initialise - ensures script is set up properly even when behaviour is linked after Awake is called
            _linkedPanelBehaviour = panelBehaviour;
            Initialise();
        }


        /// <summary>
        /// Refresh the <see cref="PanelRoot"/> visuals to match the linked Panels display and icon
        /// </summary>
        public void UpdateAppearance()
        {
            _titleText.text = _linkedPanelBehaviour.DisplayName;
            _iconImage.sprite = _linkedPanelBehaviour.DisplayIcon != null ? _linkedPanelBehaviour.DisplayIcon : _defaultPanelIconSprite;

            _closeButton.gameObject.SetActive(_linkedPanelBehaviour.CloseButtonActive);
        }
        #endregion

        #region Button Interactions

        public void OnMinimiseButtonPressed()
        {
            _linkedPanelBehaviour.MinimisePanel();
        }

        #region LockState
        public void OnLockToggleValueChanged(bool isLocked)
        {
            // The new state is read from the toggle itself rather than from the argument.
            _isLocked = _lockToggle.isOn;

            SetLockedState(_isLocked);
        }

        /// <summary>
        /// Set the locked state of the linked Panel
        /// </summary>
        private void SetLockedState(bool isLocked)
        {
            Vector3 pos = _panelRoot.position;

            if (isLocked)
            {
                // A locked panel moves under the parent of the interaction menu; an unlocked one
                // goes back to the panels parent. pos is written back afterwards so the panel does
                // not move.
                _panelRoot.SetParent(InteractionMenuManager.Instance.transform.parent, true);
            }
            else
            {
                _panelRoot.SetParent(PanelsManager.Instance.PanelsParent, true);
                if (_panelRoot.gameObject.activeInHierarchy == false)
                {
                    _panelRoot.gameObject.SetActive(false);
                    _panelRoot.gameObject.SetActive(true);
                }
            }

            _panelRoot.position = pos;

            _linkedPanelBehaviour.CameraFacingBillboard.enabled = !isLocked;

            PanelLockStateToggleChanged?.Invoke(isLocked);
        }
        #endregion
        #endregion

        #region Resizing
        private void BeginResizing()
        {
            // Runs only once initialised and while active, since Unity cannot start a coroutine on
            // an inactive object.
            if (!_started || !gameObject.activeInHierarchy)
                return;

            StartCoroutine(ResizeUpdateMethod());
        }

        private void OnEnable()
        {
            BeginResizing();
        }

        private IEnumerator ResizeUpdateMethod()
        {
            while (gameObject.activeInHierarchy)
            {
                if (_resizeable)
                {
                    // Waits for the end of the frame so the RectTransform sizes read below are the
                    // ones for this frame.
                    yield return new WaitForEndOfFrame();

                    if(_interactionZone == null)
                    {
                        // Adds a collider if none was found on the object.
                        _interactionZone = gameObject.AddComponent<BoxCollider>();
                    }
                    
                    Vector2 newDelta = _thisRect.sizeDelta;

                    if (_widthControlTransform != null)
                    {
                        // The height comes from this bar, and the width comes from
                        // _widthControlTransform when one is assigned.
                        newDelta.x = _widthControlTransform.sizeDelta.x;
                    }

                    // The collider is rebuilt only when the size changes. It is shifted left by 60
                    // plus _extraButtonSpace and narrowed by 120 plus that space. For example,
                    // width 400 and extra 20 give centre x -80 and size x 260, with the height
                    // unchanged.
                    if (_previousSizeDelta != newDelta)
                    {
                        _interactionZone.center = new Vector3(-60 - _extraButtonSpace, _bboxOffsetY, -2);
                        _interactionZone.size = new Vector3(newDelta.x - (120 + _extraButtonSpace), newDelta.y, 1);

                        _previousSizeDelta = newDelta;
                    }
                }

                // Yields every frame; the loop ends once the object is inactive, and OnEnable
                // restarts it.
                yield return null;
            }
        }
        #endregion
    }
}
