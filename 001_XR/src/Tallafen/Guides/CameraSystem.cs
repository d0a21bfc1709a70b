using Tallafen.Guides.UI;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// A camera the author can place in the scene; what it sees is shown on the camera system
    /// panel, and its 3D model can be shown or hidden.
    /// </summary>
    public class CameraSystem : MonoBehaviour
    {
        public static CameraSystem Instance { get; private set; }

        [SerializeField] private Camera _camera;
        [SerializeField] private GameObject _cameraModel;
        [SerializeField] private CameraSystemPanel _panel;
        [SerializeField] private int _textureWidth = 1024;
        [SerializeField] private int _textureHeight = 768;
        [SerializeField] private float _distanceFromUser = 1f;

        private RenderTexture _renderTexture;

        public bool IsShowing { get; private set; }

        /// <summary>
        /// Places the camera in front of the user and shows its view on the panel.
        /// </summary>
        public void ShowCameraSystem()
        {
            if (Camera.main != null)
            {
                transform.position = Camera.main.transform.position + Camera.main.transform.forward * _distanceFromUser;
                transform.rotation = Quaternion.LookRotation(Camera.main.transform.forward, Vector3.up);
            }

            if (_renderTexture == null)
            {
                _renderTexture = new RenderTexture(_textureWidth, _textureHeight, 16);
            }
            if (_camera != null)
            {
                _camera.targetTexture = _renderTexture;
                _camera.enabled = true;
            }
            if (_panel != null)
            {
                _panel.Image.texture = _renderTexture;
                _panel.SetPanelIsAvailable(true);
                _panel.ShowPanel();
            }

            SetCameraVisibility(true);
            IsShowing = true;
        }

        public void SetCameraVisibility(bool visible)
        {
            if (_cameraModel != null)
            {
                _cameraModel.SetActive(visible);
            }
        }

        public void HideCameraSystem()
        {
            if (_camera != null)
            {
                _camera.enabled = false;
            }
            SetCameraVisibility(false);
            IsShowing = false;
        }

        /// <summary>
        /// Leaving the guides turns the camera off and frees its texture.
        /// </summary>
        public void ExitGuides()
        {
            HideCameraSystem();
            if (_camera != null)
            {
                _camera.targetTexture = null;
            }
            if (_renderTexture != null)
            {
                _renderTexture.Release();
                Destroy(_renderTexture);
                _renderTexture = null;
            }
        }

        private void Awake()
        {
            Instance = this;
            HideCameraSystem();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
