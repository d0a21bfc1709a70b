/*
 * Passes a scene's configured teleport areas and points to a teleport controller through the
 * AbstractTeleport hook.
 */
using UnityEngine;

namespace SceneAssets
{
    public abstract class AbstractTeleport : MonoBehaviour
    {
        public abstract void SetTeleportController(ITeleportController controller);
    }
    
    public class TeleportBehaviour : AbstractTeleport
    {
        [SerializeField] private GameObject[] teleportPoints;
        [SerializeField] private GameObject[] teleportAreas;
        
        private ITeleportController _controller;
        public GameObject[] TeleportAreas => teleportAreas;

        /// <summary>
        /// Stores the controller, then passes areas before points. A null or empty array is
        /// skipped, so its setter is never called.
        /// </summary>
        public override void SetTeleportController(ITeleportController controller)
        {
            _controller = controller;
            if (teleportAreas!=null && teleportAreas.Length > 0)
            {
                _controller.SetTeleportAreas(teleportAreas);
            }
            if (teleportPoints != null && teleportPoints.Length > 0)
            {
                _controller.SetTeleportPoints(teleportPoints);
            }
        }
    }
}
