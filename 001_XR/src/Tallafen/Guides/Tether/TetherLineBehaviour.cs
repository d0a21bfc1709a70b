/*
 * Places three inner transforms as control points for a curve that runs from the tether sphere
 * (PointA) to the sphere's tether point (PointB). DrawLine only moves transforms and draws nothing
 * itself, so it must run again whenever either end moves. TetherSphere calls it on every frame of
 * its monitor loop.
 */
using UnityEngine;

namespace Tallafen.Guides.Tether
{
    public class TetherLineBehaviour : MonoBehaviour
    {
        #region " declarations"

        //Script References
        [SerializeField] private TetherSphere _tetherSphere;

        [SerializeField] private GameObject _tetherSphereObj;

        // Points on the cubic spline object 
        [SerializeField] private Transform PointA;
        [SerializeField] private Transform Point1;
        [SerializeField] private Transform Point2;
        [SerializeField] private Transform Point3;
        [SerializeField] private Transform PointB;
        private Vector3 _bPos;
        private Vector3 _midPoint;
        private Vector3 _a3midPoint;

        #endregion

        /// <summary>
        /// Draw the tether line
        /// </summary>
        public void DrawLine()
        {
            PointA.position = _tetherSphereObj.transform.position;
            PointB.position = _tetherSphere.TetherPoint.position;

            _bPos = PointB.position;
            _midPoint = _bPos + ((PointA.position - _bPos) / 2f);

            // Negative when the sphere is above the fixed point.
            float heightFromAToB = PointB.position.y - PointA.position.y;
            // The sum always comes to A's height plus 0.1, at the horizontal midpoint. With A at y
            // 2 and B at y 0, the midpoint y is 1, the height is -2, and Point2 lands at y 2.1.
            Point2.position = _midPoint - new Vector3(0f, (heightFromAToB / 2) - 0.1f, 0f);

            _a3midPoint = Point2.position + ((PointA.position - Point2.position) / 2f);
            float heightFromAToPoint2 = Point2.position.y - PointA.position.y;
            // Point1 likewise ends exactly at A's height, a quarter of the way from A toward B
            // across the ground, midway between A and Point2.
            Point1.position = _a3midPoint - new Vector3(0f, heightFromAToPoint2 / 2, 0f);

            // Point3 sits 0.1 below B and one seventh of the horizontal way from B toward Point2,
            // so the curve drops just before the fixed end.
            float BOFFSET_Y = PointB.position.y - 0.1f;
            float BOFFSET_X = PointB.position.x - ((PointB.position.x - Point2.position.x) / 7);
            float BOFFSET_Z = PointB.position.z - ((PointB.position.z - Point2.position.z) / 7);
            Point3.position = new Vector3(BOFFSET_X, BOFFSET_Y, BOFFSET_Z);
        }
    }
}
