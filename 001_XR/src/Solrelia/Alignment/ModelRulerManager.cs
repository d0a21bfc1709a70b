/*
 * Owns six distance rulers for one model, one per AlignmentDirection index, and keeps a matching
 * slot for the alignment surface each ruler last measured to. Start builds a holder that cancels
 * inherited scale and creates all rulers hidden. Initialize must come after Start; it stamps the
 * owning instance id on each ruler and registers this manager with the measurement behaviour.
 * Rulers are shown either by PollRays, which casts the alignable object's rays against the
 * alignment layer, or by UpdateRayPositions, which takes endpoints computed elsewhere and a
 * surface to highlight.
 */
using UnityEngine;
using XR.Measurement;
using XR.ProductionLayout;

namespace Solrelia.Alignment
{
    public class ModelRulerManager : MonoBehaviour
    {
        /// <summary>
        /// Index i holds the ruler whose direction is (AlignmentDirection)i, as set in Start.
        /// </summary>
        private readonly AlignmentDistanceRuler[] _rulers = new AlignmentDistanceRuler[6];
        private readonly GameObject[] _alignmentSurfaces = new GameObject[6]; // Pairs with the _rulers array
        private AlignableObject _aligningObject;
        private GameObject _alignmentDistanceRulersHolder;
        private AlignmentDistanceBehaviour _alignmentDistanceBehaviour;
        private LayerMask _alignmentLayerMask;
        /// <summary>
        /// Raycast reach in world units; anything farther counts as a miss and hides the ruler.
        /// </summary>
        private readonly float _maxDistanceRulerDistance = 0.5f;

        public void SetAlignableObjectReference(AlignableObject aligningObject)
        {
            _aligningObject = aligningObject;
        }

        public void UpdateRayPositions(int rayIndex, Vector3 rayStartLocation, Vector3 rayEndLocation, GameObject alignmentSurface)
        {
            // Identical endpoints mean zero length, so the ruler is hidden instead of drawn; the
            // surface is recorded and shown either way, and a null surface is simply stored.
            if (rayStartLocation != rayEndLocation)
            {
                _rulers[rayIndex].SetRulerPositions(rayStartLocation, rayEndLocation);
                _rulers[rayIndex].EnableRuler();
            }
            else
            {
                _rulers[rayIndex].DisableRuler();
            }

            _alignmentSurfaces[rayIndex] = alignmentSurface;
            RenderAlignmentSide(rayIndex, true);
        }

        public void PollRays()
        {
            // Alignment is switched on for this object only around the raycasts and switched off
            // again after the loop.
            AlignmentSnappingManager.Instance.EnableAlignment(gameObject);
            RayStruct[] rays = _aligningObject.GetRays();

            // Reads six entries from GetRays, one for each ruler index.
            for (int i = 0; i < 6; ++i)
            {
                if (Physics.Raycast(rays[i].Position, rays[i].Direction, out RaycastHit hit, _maxDistanceRulerDistance,  _alignmentLayerMask))
                {
                    // Hits nearer than 0.05 hide the ruler, as misses do; a hit at 0.2 draws a
                    // ruler from the ray origin to the hit point.
                    if (hit.distance >= 0.05f)
                    {
                        _rulers[i].SetRulerPositions(rays[i].Position, hit.point);
                        _rulers[i].EnableRuler();
                    }
                    else
                    {
                        _rulers[i].DisableRuler();
                    }
                }
                else
                {
                    _rulers[i].DisableRuler();
                }
            }

            AlignmentSnappingManager.Instance.DisableAlignment();
        }

        public void EnableRulers()
        {
            PollRays();
        }

        public void DisableRuler(int index)
        {
            _rulers[index].DisableRuler();
            // The surface is hidden before its slot is cleared, because RenderAlignmentSide does
            // nothing once the slot is null.
            RenderAlignmentSide(index, false);
            _alignmentSurfaces[index] = null;
        }

        public void DisableRulers()
        {
            // Hides only the rulers; recorded surfaces and their renderers are left as they are.
            foreach (AlignmentDistanceRuler ruler in _rulers)
            {
                ruler.DisableRuler();
            }
        }

        public AlignmentDistanceRuler[] GetAlignmentDistanceRulers()
        {
            return _rulers;
        }

        public void Initialize()
        {
            // Needs a ComponentInstance on this object or above it, and the rulers exist only
            // after Start, so this call must follow Start.
            int instanceId = GetComponentInParent<ComponentInstance>().InstanceId;
            BaseMeasurementBehaviour.Instance.AddModelRulerManager(instanceId, this);
            for (int i = 0; i < _rulers.Length; i++)
            {
                _rulers[i].SetInstance(instanceId);
            }
        }

        public void RenderAlignmentSide(int index, bool state)
        {
            if (_alignmentSurfaces[index] != null)
            {
                // Requires a MeshRenderer on the recorded surface.
                _alignmentSurfaces[index].GetComponent<MeshRenderer>().enabled = state;
            }
        }

        private void Start()
        {
            _alignmentDistanceRulersHolder = new GameObject("AlignmentDistanceRulersHolder");
            _alignmentDistanceRulersHolder.transform.parent = gameObject.transform;
            _alignmentDistanceRulersHolder.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

            float parentScale = gameObject.transform.lossyScale.x;
            // Dividing by the x lossy scale cancels inherited scale, e.g. a scale of 0.25 gives
            // the holder a local scale of 4.
            _alignmentDistanceRulersHolder.transform.localScale = Vector3.one/parentScale; // Scale down the rulers holder, so the rulers are correctly scaled down with it.

            _alignmentDistanceBehaviour = AlignmentDistanceBehaviour.Instance;
            _alignmentLayerMask = _alignmentDistanceBehaviour.GetAlignmentLayerMask();
            for (int i = 0; i < 6; ++i)
            {
                _rulers[i] = Instantiate(_alignmentDistanceBehaviour.GetDistanceRulerPrefab(), _alignmentDistanceRulersHolder.transform);
                _rulers[i].SetRulerAlignmentDirection((AlignmentDirection)i);
                // The attached model is this object's parent, not this object.
                _rulers[i].SetAttachedModel(gameObject.transform.parent.gameObject);
                _rulers[i].DisableRuler();
            }
        }
    }
}
