/*
 * Marks a single path node. SetLinkedPathNode places it at the node's world pose and uses the
 * path's tracked object type to choose which of two visual containers to show and at what scale,
 * and SetMaterial puts one material on its sphere and arrow renderers.
 */
using UnityEngine;

namespace Solrelia.PathAnalysis
{
    public class PathNodeIndicator : MonoBehaviour
    {
        [SerializeField]
        private GameObject _componentVisualsContainer;
        [SerializeField]
        private GameObject _userVisualsContainer;
        
        [Header("User Head Position settings")]
        [SerializeField]
        private float _userHeadPositionScale = 1.0f;

        [Header("Materials")]
        [SerializeField]
        private MeshRenderer _componentSphereMeshRenderer;
        [SerializeField]
        private MeshRenderer _userSphereMeshRenderer;
       [SerializeField]
        private MeshRenderer _userArrowHeadMeshRenderer;

        [Header("Component settings")]
        [SerializeField]
        private float _componentScale = 0.5f;

        /// <summary>
        /// User paths show the user container at _userHeadPositionScale. Component paths show the
        /// component container at _componentScale. Hand paths reuse the component container but at
        /// the user scale. Example: with the default values, component markers are half size and
        /// hand markers full size. Any other type only moves the marker and leaves the containers
        /// as they were.
        /// </summary>
        public void SetLinkedPathNode(PathNode pathNode, Path path)
        {
            transform.position = pathNode.Position;
            transform.rotation = pathNode.Rotation;
            
            switch (path.TrackedObjectType)
            {
                case TrackedObjectType.User:
                    _userVisualsContainer.SetActive(true);
                    _componentVisualsContainer.SetActive(false);
                    
                    _userVisualsContainer.transform.localScale = Vector3.one * _userHeadPositionScale;
                    break;
                case TrackedObjectType.Component:
                    _componentVisualsContainer.SetActive(true);
                    _userVisualsContainer.SetActive(false);
                    
                    _componentVisualsContainer.transform.localScale = Vector3.one * _componentScale;
                    break;
                case TrackedObjectType.RightHand:
                case TrackedObjectType.LeftHand:
                    _componentVisualsContainer.SetActive(true);
                    _userVisualsContainer.SetActive(false);
                    
                    _componentVisualsContainer.transform.localScale = Vector3.one * _userHeadPositionScale;
                    break;
            }
        }

        /// <summary>
        /// All three renderers get the same material, including those in whichever container is
        /// currently hidden.
        /// </summary>
        public void SetMaterial(Material material)
        {
            _userSphereMeshRenderer.material = material;
            _userArrowHeadMeshRenderer.material = material;
            _componentSphereMeshRenderer.material = material;
        }
    }
}
