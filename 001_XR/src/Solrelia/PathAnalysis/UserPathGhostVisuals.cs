using UnityEngine;

namespace Solrelia.PathAnalysis
{
    /// <summary>
    /// The ghost avatar that replays a user's recorded path. It carries the camera at the ghost's
    /// eyes through which a head view video of the path is recorded; the camera renders only when
    /// a recording asks for it.
    /// </summary>
    public class UserPathGhostVisuals : MonoBehaviour
    {
        [SerializeField] private Camera _headCamera = null;

        public Camera HeadCamera => _headCamera;

        private void Awake()
        {
            if (_headCamera == null)
            {
                _headCamera = GetComponentInChildren<Camera>(true);
            }

            // The ghost's eyes must not take over the display; the video capture renders this
            // camera itself.
            if (_headCamera != null)
            {
                _headCamera.enabled = false;
            }
        }
    }
}
