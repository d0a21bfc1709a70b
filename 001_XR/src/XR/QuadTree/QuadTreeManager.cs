/*
 * Builds a square grid of QuadTree cells that covers a model's bounds, under a new holder object.
 * The grid's side is the bounds' diagonal, and the cells are centred on the holder. The holder is
 * parented to this object and passed back to the caller. When this component is destroyed, the
 * holder is handed to the destroy callback.
 */
using UnityEngine;

namespace XR.QuadTree
{
    public class QuadTreeManager : MonoBehaviour
    {
        private GameObject _quadTreePrefab;
        private int _iCount;
        private int _jCount;

        /// <summary>
        /// Cell footprint defaults to 2 by 2 units; changes take effect only on the next Initialise
        /// call.
        /// </summary>
        private float _quadTreeWidth = 2;
        private float _quadTreeDepth = 2;
        private float _quadTreeHeight = 2;

        public float QuadTreeWidth
        {
            get
            {
                return _quadTreeWidth;
            }
            set
            {
                _quadTreeWidth = value;
            }
        }
        public float QuadTreeDepth
        {
            get
            {
                return _quadTreeDepth;
            }
            set
            {
                _quadTreeDepth = value;
            }
        }
        public float QuadTreeHeight
        {
            get
            {
                return _quadTreeHeight;
            }
            set
            {
                _quadTreeHeight = value;
            }
        }

        private System.Action<GameObject> _destroyAction;
        private GameObject _quadTreeHolder;

        public GameObject Initialise(Bounds ModelBounds, System.Action<GameObject> destroyAction, bool baseScenery, bool useLocalSetUp = false)
        {
            _destroyAction = destroyAction;

            _quadTreePrefab = Resources.Load("QuadTree") as GameObject;

            Bounds totalBounds = ModelBounds;

            Debug.Log(totalBounds);

            // Uses the bounds' diagonal so any rotation of the model stays covered. For example,
            // min (0,0,0) and max (3,4,0) at scale 1 give 5, and a width of 2 gives CeilToInt(2.5)
            // = 3 columns.
            float quadTreeMaximumSize = Vector3.Distance(totalBounds.min * gameObject.transform.lossyScale.x, totalBounds.max * gameObject.transform.lossyScale.x);

            float iRatio = quadTreeMaximumSize / _quadTreeWidth;
            float jRatio = quadTreeMaximumSize / _quadTreeDepth;

            _iCount = Mathf.CeilToInt(iRatio);
            _jCount = Mathf.CeilToInt(jRatio);

            // Centres the grid on the holder: with 3 columns of width 2 the start is -3, giving
            // cell centres at -2, 0 and 2 and covering -3 to 3.
            float iStart = -(_iCount * _quadTreeWidth / 2);
            float jStart = -(_jCount * _quadTreeDepth / 2);

            _quadTreeHolder = new GameObject("QuadTreeHolder");
            _quadTreeHolder.AddComponent<QuadTreeStabilizer>();
            if (useLocalSetUp)
            {
                _quadTreeHolder.transform.SetParent(transform);
                _quadTreeHolder.transform.localPosition = totalBounds.center;
            }
            else
            {
                _quadTreeHolder.transform.position = totalBounds.center;
            }

            for (int i = 0; i < _iCount; i++)
            {
                for (int j = 0; j < _jCount; j++)
                {
                    QuadTree quadTree = Instantiate(_quadTreePrefab, _quadTreeHolder.transform).GetComponent<QuadTree>();

                    float xPoint = iStart + i * _quadTreeWidth;
                    float yPoint = 0;
                    float zPoint = jStart + j * _quadTreeDepth;

                    // Each cell is as tall as the diagonal and uses this manager's transform as
                    // root parent, so it only accepts items whose RootParent is this transform.
                    quadTree.InitializeQuadTreeNew(xPoint, yPoint, zPoint, _quadTreeWidth, quadTreeMaximumSize, _quadTreeDepth, transform);
                }
            }

            // Outside local set-up the holder moves to the world origin and is then parented while
            // keeping its world pose; with baseScenery it is afterwards moved to the bounds centre
            // in local space.
            if (!useLocalSetUp)
            {
                _quadTreeHolder.transform.position = Vector3.zero;
                _quadTreeHolder.transform.SetParent(transform, true);
            }

            _quadTreeHolder.transform.localRotation = Quaternion.identity;
            if (!useLocalSetUp & baseScenery)
            {
                _quadTreeHolder.transform.localPosition = totalBounds.center;
            }

            return _quadTreeHolder;
        }
        /// <summary>
        /// Requires a prior Initialise call, since the holder is created there.
        /// </summary>
        public void RepositionAsBaseScenery(Bounds bounds)
        {
            _quadTreeHolder.transform.localPosition = bounds.center;
        }

        private void OnDestroy()
        {
            // Hands the holder to the caller's callback rather than destroying it here.
            _destroyAction?.Invoke(_quadTreeHolder);
        }
    }
}
