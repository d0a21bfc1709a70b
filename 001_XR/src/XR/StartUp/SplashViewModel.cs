/*
 * Fades a CanvasGroup through four stages advanced in Update: delay, fade in, hold and fade out.
 * At the end it deactivates the object and invokes OnCompleted. SetFadeOut(false) keeps the splash
 * in the hold stage past pauseTime until it is allowed again.
 */
using System;
using UnityEngine;

namespace XR.StartUp
{
    /// <summary>
    /// Manages showing the first splash screens.
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class SplashViewModel : MonoBehaviour
    {
        [SerializeField]
        private float delayTime = 0.5f;
        [SerializeField]
        private float inTime = 0.5f;
        [SerializeField]
        private float pauseTime = 1f;
        [SerializeField]
        private float outTime = 1f;

        private CanvasGroup _canvasGroup;
        /// <summary>
        /// 0 delay, 1 fade in, 2 hold, 3 fade out; _baseTime marks when the current stage began.
        /// </summary>
        private int _stage;
        private float _baseTime;
        private float _value;
        private bool _canFadeOut = true;

        /// <summary>
        /// Callback for when the splash has completed.
        /// </summary>
        public Action OnCompleted;

        public void SetFadeOut(bool canFadeOut)
        {
            _canFadeOut = canFadeOut;
        }

        #region UNITY

        private void Awake()
        {
            _canvasGroup = GetComponent<CanvasGroup>();
            // Starts hidden when a delay or fade-in follows, otherwise fully visible.
            _canvasGroup.alpha = delayTime > 0f || inTime > 0f ? 0 : 1;
        }

        private void Start()
        {
            _baseTime = Time.time;
            // Zero-length stages are skipped; for example, delayTime 0 with inTime 0.5 starts at
            // stage 1. Hold and fade-out are never skipped.
            _stage = delayTime > 0f ? 0 : inTime > 0f ? 1 : 2;
        }

        private void Update()
        {
            if (_stage == 0)
            {
                _value = (Time.time - _baseTime) / delayTime;
                if (_value >= 1f)
                {
                    _baseTime = Time.time;
                    _stage++;
                }
            }
            else if (_stage == 1)
            {
                _value = (Time.time - _baseTime) / inTime;
                if (_value >= 1f)
                {
                    _baseTime = Time.time;
                    // Clamped so the last fade-in frame sets alpha to exactly 1.
                    _value = 1f;
                    _stage++;
                }
                // SmoothStep eases the fade; for example, a value of 0.25 gives alpha 0.15625 and
                // 0.5 gives 0.5.
                _canvasGroup.alpha = Mathf.SmoothStep(0f, 1f, _value);
            }
            else if (_stage == 2)
            {
               _value = (Time.time - _baseTime) / pauseTime;
               // The hold outlasts pauseTime while _canFadeOut is false.
               if (_value >= 1f && _canFadeOut)
               {
                   _baseTime = Time.time;
                   _stage++;
               }
            }
            else if (_stage == 3)
            {
                _value = (Time.time - _baseTime) / outTime;
                if (_value >= 1f)
                {
                    // Alpha is still set below in the same frame, and SmoothStep clamps a value
                    // above 1 to alpha 0.
                    gameObject.SetActive(false);
                    OnCompleted?.Invoke();
                }
                _canvasGroup.alpha = Mathf.SmoothStep(1f, 0f, _value);
            }
        }

        #endregion
    }
}
