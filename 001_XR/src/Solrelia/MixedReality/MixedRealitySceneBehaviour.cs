namespace Solrelia.MixedReality
{
    using UnityEngine;
    using UnityEngine.Events;
    using XR.General;

    /// <summary>
    /// MixedRealitySceneBehaviour class hooks on to mixed reality manager events to ensure the behaviours of the specific scene are
    /// modified when mixed reality mode is enabled.
    /// </summary>
    public class MixedRealitySceneBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Scene hook that clears the camera background for passthrough and restores the cached
        /// render state when leaving mixed reality or being destroyed.
        /// </summary>
        [SerializeField] private UnityEvent MixedRealityEnabled = new UnityEvent();
        [SerializeField] private UnityEvent MixedRealityDisabled = new UnityEvent();

        protected MixedRealityManager _mixedRealityManager;

        private Camera _camera;
        private CameraClearFlags _originalClearFlags;
        private UnityEngine.Rendering.DefaultReflectionMode _originalReflectionMode;
        private Color _originalBackground;
        private Material _originalSkybox;
        private bool _currentMixedRealityState = false;

        public virtual void OnMixedRealityModeChanged(bool isOn)
        {
            // This guard stops the originals from being overwritten with the mixed reality values
            // on a repeated call.
            if(_currentMixedRealityState == isOn)
            {
                return;
            }
            
            if (isOn)
            {
                // Cache original state 
                _originalClearFlags = _camera.clearFlags;
                _originalBackground = _camera.backgroundColor;
                _originalSkybox = RenderSettings.skybox;
                _originalReflectionMode = RenderSettings.defaultReflectionMode;

                // Set as solid color with clear background 
                _camera.clearFlags = CameraClearFlags.SolidColor;
                // A zero-alpha clear lets the passthrough image show behind the scene.
                _camera.backgroundColor = Color.clear;
                RenderSettings.skybox = null;
                RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Custom;

                MixedRealityEnabled?.Invoke();
            }
            else
            {
                ResetSettings();
                
                MixedRealityDisabled?.Invoke();

            }
            
            _currentMixedRealityState = isOn;
        }

        /// <summary>
        /// When returning to normal mode ensure the original state is applied
        /// </summary>
        private void ResetSettings()
        {
            // The XR origin is reset to local identity on every exit and also on destroy, even if
            // mixed reality was never entered.
            if (XROriginManager.Transform != null)
            {
                XROriginManager.Transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            }

            // Camera and render settings are restored only when they were cached on entering
            // mixed reality.
            if (_currentMixedRealityState)
            {
                _camera.clearFlags = _originalClearFlags;
                _camera.backgroundColor = _originalBackground;
                RenderSettings.skybox = _originalSkybox;
                RenderSettings.defaultReflectionMode = _originalReflectionMode;
            }
        }

        protected virtual void Awake()
        {
            // Needs a camera tagged MainCamera and an existing MixedRealityManager, or this
            // throws.
            _camera = Camera.main;

            _mixedRealityManager = MixedRealityManager.Instance;

            _mixedRealityManager.MixedRealityModeChanged += OnMixedRealityModeChanged;

            // The event fires only on changes, so a scene loaded while already in mixed reality
            // applies the state here.
            if (_mixedRealityManager.IsUsingMixedReality)
            {
                OnMixedRealityModeChanged(_mixedRealityManager.IsUsingMixedReality);
            }
        }

        protected virtual void OnDestroy() 
        {
            if (_mixedRealityManager != null)
            {
                // RenderSettings are global and outlive this object, so they are restored when it
                // is destroyed.
                _mixedRealityManager.MixedRealityModeChanged -= OnMixedRealityModeChanged;
                ResetSettings();
            }
        }
    }
}
