using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.PathAnalysis
{
    /// <summary>
    /// The external camera a path analysis video can be recorded from, shown in the layout where
    /// it stands. The video options place it at the user's head facing their view; its camera
    /// renders into a preview texture on the indicator, which is kept for as long as the indicator
    /// lives.
    /// </summary>
    public class AlternativeVideoViewIndicator : MonoBehaviour
    {
        [SerializeField] private GameObject _cameraContainer = null;
        [SerializeField] private Camera _camera = null;
        [SerializeField] private RawImage _previewImage = null;
        [SerializeField] private Vector2Int _previewResolution = new Vector2Int(640, 360);

        private RenderTexture _previewTexture;

        /// <summary>
        /// Rotated to aim the camera; the indicator itself keeps its orientation.
        /// </summary>
        public GameObject CameraContainer => _cameraContainer;
        public Camera Camera => _camera;

        private void Awake()
        {
            _previewTexture = new RenderTexture(_previewResolution.x, _previewResolution.y, 24);
            _previewTexture.Create();

            if (_camera != null)
            {
                _camera.targetTexture = _previewTexture;
            }

            if (_previewImage != null)
            {
                _previewImage.texture = _previewTexture;
            }
        }

        private void OnDestroy()
        {
            if (_camera != null && _camera.targetTexture == _previewTexture)
            {
                _camera.targetTexture = null;
            }

            if (_previewTexture != null)
            {
                _previewTexture.Release();
                Destroy(_previewTexture);
            }
        }
    }
}
