/*
 * VR version of the guides UI that places the canvas in front of the camera and lets the secondary
 * controller's trigger summon it again. A summon fades every listed canvas group out, moves the
 * main canvas back in front of the camera while keeping each group's offset from it, and fades the
 * groups back in. The two fade coroutines share _currentFadeState. Starting one overwrites the
 * state, so a running fade of the other kind exits on its next frame, and the interrupting fade
 * resumes from the current alpha. While the overlay menu is open, the guides canvas, the author
 * menu and the tether sphere are hidden.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Tallafen.Guides.UI
{
    public class GuidesUIVR : GuidesUI
    {
        [Header("General")]
        [SerializeField] private List<CanvasGroup> _canvasGroups;

        [Header("Spawn Point")]
        [SerializeField] private Transform _stepPanelTransform;
        [SerializeField] private Transform _panelSpawnPoint;

        [Header("UI Settings")]
        [SerializeField] private float _menuDistanceFromCamera;

        [SerializeField] private RectTransform _popUpParent;

        private FadeState _currentFadeState = FadeState.FullyHidden;

        private bool _hasInitialised;

        /// <summary>
        /// Returns a point 0.2 units from the step panel toward the camera. For example, with the
        /// camera at the origin and the step panel at (0, 0, 2), the direction is (0, 0, 1) and the
        /// spawn position is (0, 0, 1.8).
        /// </summary>
        public override Vector3 PanelSpawnPosition
        {
            get
            {
                Vector3 spawnDirection = (_stepPanelTransform.position - Camera.main.transform.position).normalized;
                return _stepPanelTransform.position - spawnDirection * 0.2f;
            }
        }

        public override RectTransform TopLeft => null;

        public override void OnExitGuides()
        {
        }

        AnimationCurve _fadeInCurve => AnimationCurves.Instance.Exp;
        AnimationCurve _fadeOutCurve => AnimationCurves.Instance.ReverseExpCurve;

        #region Lifecycle Functions
        public override void Initialise()
        {
            base.Initialise();

            // The canvas is re-centred on every call; only the event subscriptions are guarded.
            _guidesCanvasGroup.transform.position = Camera.main.transform.position + Camera.main.transform.forward * _menuDistanceFromCamera;

            // The flag stops repeated Initialise calls from subscribing the same handlers twice;
            // OnDestroy removes both.
            if (!_hasInitialised)
            {
                OverlayMenuManager.Instance.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;
                Solrelia.OpenXR.GestureManager.Instance.SecondaryControllerGestureHandler.TriggerPressed += SummonPanel;
                _hasInitialised = true;
            }
        }

        protected override void Awake()
        {
            // Claims Instance only if it is empty, then moves the interaction menu and the
            // add-component panel 50 units below the origin before the base Awake publishes the
            // panels.
            if (Instance == null)
                Instance = this;

            InteractionMenuManager.Instance.gameObject.transform.position = new Vector3(0f, -50f, 0f);
            AddComponentPanel.Instance.transform.position = new Vector3(0f, -50f, 0f);

            base.Awake();
        }

        protected void OnDestroy()
        {
            Solrelia.OpenXR.GestureManager.Instance.SecondaryControllerGestureHandler.TriggerPressed -= SummonPanel;
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;
        }
        #endregion

        #region Internal Functions
        public void SummonPanel()
        {
            StartCoroutine(PanelSummon());
        }

        private void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
        {
            _guidesCanvasGroup.gameObject.SetActive(!overlayMenuActive);

            // The author menu is touched only in author mode, while the canvas and the tether
            // sphere follow the overlay in every mode.
            if (_guidesManager.IsAuthorMode)
                AuthorMenu.Instance.SetMenuActive(!overlayMenuActive);

            Tether.TetherSphere.Instance.SetTetherSphereActiveState(!overlayMenuActive);
        }
        #endregion

        IEnumerator PanelSummon()
        {
            StartCoroutine(FadeOut());

            // FadeOut sets FadingOut synchronously when it is started, so this waits for that fade
            // to finish rather than passing on the old state.
            yield return new WaitUntil(() => _currentFadeState == FadeState.FullyHidden);

            // Cache offset for every element

            Dictionary<CanvasGroup, Vector3> offsetDict = new Dictionary<CanvasGroup, Vector3>();

            foreach (var element in _canvasGroups)
            {
                // Offsets are taken before the canvas moves so the groups keep their layout around
                // it. A CanvasGroup listed twice makes Add throw.
                Vector3 offset = element.transform.position - _guidesCanvasGroup.transform.position;
                offsetDict.Add(element, offset);
            }

            // Reset canvas position

            _guidesCanvasGroup.transform.position = Camera.main.transform.position + Camera.main.transform.forward * _menuDistanceFromCamera;

            // Update position for every element

            foreach (var element in offsetDict)
            {
                element.Key.transform.position = _guidesCanvasGroup.transform.position + element.Value;
            }

            StartCoroutine(FadeIn());
        }

        IEnumerator FadeIn()
        {
            float currentAlpha = _guidesCanvasGroup.alpha;

            float elapsedTime = 0f;
            float maxTime = 1f;

            if (_currentFadeState == FadeState.FadingOut)
            {
                // Interrupting a fade out resumes at the current alpha: an alpha of 0.4 starts the
                // elapsed time at 0.4 of the 1 s span.
                elapsedTime = Mathf.Lerp(0f, maxTime, currentAlpha);
            }

            _currentFadeState = FadeState.FadingIn;

            do
            {
                if (_currentFadeState != FadeState.FadingIn)
                    yield break;

                // Time runs at 1.5 times normal speed, so the 1 s fade in takes about 0.67 s and
                // the 0.25 s fade out about 0.17 s.
                elapsedTime += Time.deltaTime * 1.5f;

                foreach (var element in _canvasGroups)
                {
                    element.alpha = Mathf.Lerp(0f, 1f, _fadeInCurve.Evaluate(elapsedTime / maxTime));
                }

                yield return null;
            } while (elapsedTime < maxTime);

            // Snaps every group to full alpha, because the loop's last value comes from the curve
            // at an elapsed time past the span.
            foreach (CanvasGroup element in _canvasGroups)
            {
                element.alpha = 1f;
            }

            _currentFadeState = FadeState.FullyVisible;
        }

        IEnumerator FadeOut()
        {
            float currentAlpha = _guidesCanvasGroup.alpha;
            float elapsedTime = 0f;
            float maxTime = 0.25f;

            if (_currentFadeState == FadeState.FadingIn)
            {
                // The mapping runs in reverse: an alpha of 1 starts at elapsed 0 and an alpha of 0
                // at the full 0.25 s, so a nearly hidden panel finishes quickly.
                elapsedTime = Mathf.Lerp(maxTime, 0f, currentAlpha);
            }

            _currentFadeState = FadeState.FadingOut;

            do
            {
                if (_currentFadeState != FadeState.FadingOut)
                    yield break;

                elapsedTime += Time.deltaTime * 1.5f;

                foreach (var element in _canvasGroups)
                {
                    element.alpha = Mathf.Lerp(0f, 1f, _fadeOutCurve.Evaluate(elapsedTime / maxTime));
                }
                yield return null;
            } while (elapsedTime < maxTime);

            _currentFadeState = FadeState.FullyHidden;
        }
    }
}
