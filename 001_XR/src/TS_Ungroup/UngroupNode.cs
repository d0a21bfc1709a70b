/*
 * Marks one part of a component that can be swapped for a detailed sub-model. The node keeps its
 * owning UngroupBehaviour, its definition entry and the replacement loaded for it. Ungroup
 * requests are forwarded to the behaviour. Bounding-box highlighting uses UngroupManager's
 * materials. Undo reactivates the node and removes the replacement.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.ProductionLayout;

namespace TS_Ungroup
{
	public class UngroupNode : MonoBehaviour
    {
        [SerializeField] private UngroupBehaviour _ungroupBehaviour;
        [SerializeField] private UngroupObject _ungroupObject;
        [SerializeField] private Transform _ungroupedReplacement;
        private ComponentInstance _boundingBoxCompInst;
        private UngroupManager _ungroupManager;

        public UngroupBehaviour UngroupBehaviour => _ungroupBehaviour;

        public UngroupObject UngroupObject => _ungroupObject;

        public Transform UngroupedReplacement => _ungroupedReplacement;

        public ComponentInstance BoundingBoxComponentInstance => _boundingBoxCompInst;

		public void Initialise(UngroupBehaviour ungroupBehaviour, UngroupObject ungroupObject)
        {
            _ungroupBehaviour = ungroupBehaviour;
            _ungroupObject = ungroupObject;

            SceneryAssembly sa = GetComponentInParent<SceneryAssembly>();

            // Initialise needs a SceneryAssembly above this node. The bounding-box instance is
            // created or found relative to that assembly.
            _boundingBoxCompInst = BaseComponentInstance.EnsureComponentInstance(gameObject, sa.transform);

            _ungroupManager = UngroupManager.Instance;
        }

        /// <summary>
        /// The node's box always stays shown, with the hovered or the normal material. The gazed
        /// object, which may be a descendant, gets its own box shown when hovered and hidden
        /// otherwise.
        /// </summary>
        public void SetBoundsState(bool isHovered, GameObject hoveredNode)
        {
            var boundsMat = isHovered ? _ungroupManager.HoveredMaterial : _ungroupManager.BoundingBoxMaterial;

			_boundingBoxCompInst.ShowBoundingBox(boundsMat);

            ComponentInstance ci = BaseComponentInstance.EnsureComponentInstance(hoveredNode, hoveredNode.GetComponentInParent<SceneryAssembly>().transform);

            if (isHovered)
            {
                ci.ShowBoundingBox(boundsMat);
            }
            else
            {
				ci.HideBoundingBox();
			}
		}

        [System.Obsolete]
        public void RequestNodeUngroup()
        {
            // The task is discarded, so the caller does not wait for the load or observe its
            // exceptions.
            _ = RequestNodeUngroupAsync();
        }

        public async Task RequestNodeUngroupAsync()
        {
            await _ungroupBehaviour.UngroupChildNodeAsync(this);
        }

        public void LinkUngroupedReplacement(Transform ungroupedReplacementModel)
        {
            _ungroupedReplacement = ungroupedReplacementModel;
        }

        /// <summary>
        /// The node is reactivated first. If the replacement has a ComponentInstance, it is removed
        /// from the layout by instance id before its GameObject is destroyed.
        /// </summary>
        public void UndoUngroup()
        {
            gameObject.SetActive(true);

            if (_ungroupedReplacement.TryGetComponent(out ComponentInstance compInstance))
            {
                LayoutBehaviour.Instance.ComponentRemove(compInstance.InstanceId, true);
			}
            
            Destroy(_ungroupedReplacement.gameObject);
        }
    }
}
