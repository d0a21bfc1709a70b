/*
 * Ties a ruler to its attachment point: destroying this object calls Remove(false) on the
 * RulerLine found above it in Awake.
 */
using UnityEngine;

namespace XR.Measurement
{
    public class RulerAttachPoint : MonoBehaviour
    {
        private RulerLine _ruler;

        #region Unity event

        private void Awake()
        {
            _ruler = GetComponentInParent<RulerLine>();
        }

        private void OnDestroy()
        {
            _ruler.Remove(false);
        }

        #endregion
    }
}
