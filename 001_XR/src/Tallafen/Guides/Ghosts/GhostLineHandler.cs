using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using XR.Utility;
using XR.General;

namespace Tallafen.Guides.Ghosts
{
    /// <summary>
    /// Draws a spiralling trail from the nearest mesh vertex at the start to the one at the target,
    /// repeating in step with the ghost's pulse.
    /// </summary>
    public class GhostLineHandler : MonoBehaviour
    {
        private GhostVisuals _ghostVisuals;
        private List<TrailRenderer> _trails;

        private LinePoint _startPoint;
        private LinePoint _endPoint;
        
        bool _initialised;
        
        private List<Vector3> _curvePositions = new List<Vector3>();
        private Vector3 _curveOffset = new Vector3(0f, 0f, 0f);
        

        public void Initialise(GhostVisuals visuals, Transform startTransform, Transform endTransform)
        {
            // The trails are made only once; later calls just recompute the end points.
            if (!_initialised)
            {   
                _ghostVisuals = visuals;

                _trails = new List<TrailRenderer>();
                _trails.Add(CreateTrail());
                _trails.Add(CreateChildTrail(_trails[0]));
                
                _initialised = true;
            }
            
            // Each end is taken on its own mesh and aimed at the other object's bounds centre, so
            // the trail runs between the facing surfaces.
            _startPoint = GetPointOnMesh(startTransform.gameObject, endTransform);
            _endPoint = GetPointOnMesh(endTransform.gameObject, startTransform);
        }

        
        /// <summary>
        /// Call to start the trail rendering itself. Makes sure there's a running coroutine that keeps it going, and keeps track of the coroutine for later stoppage.
        /// </summary>
        /// <returns></returns>
        public Coroutine StartRoutine()
        {
            return StartCoroutine(MovePoint());
        }


        public void PauseTrail()
        {
            foreach (TrailRenderer trail in _trails)
            {
                trail.Clear();
                trail.enabled = false;
            }
        }

        
        private TrailRenderer CreateTrail()
        {
            TrailRenderer trail = new GameObject("GhostTrail").AddComponent<TrailRenderer>();
            trail.transform.parent = this.transform;
            trail.startWidth = 0.003f;
            trail.endWidth = 0;
            trail.minVertexDistance = 0.001f;
            trail.enabled = false;
            // 1.1780972 is 3π/8 seconds, so the tail fades in under the π/2 travel time used in
            // MovePoint.
            trail.time = 1.1780972f;
            trail.material = BaseGlobalMaterialsManager.Instance.GhostTrailMat;

            return trail;
        }

        
        private TrailRenderer CreateChildTrail(TrailRenderer parentTrail)
        {
            TrailRenderer trail = new GameObject("GhostTrail2").AddComponent<TrailRenderer>();
            trail.transform.parent = parentTrail.transform;
            trail.startWidth = 0.0015f;
            trail.endWidth = 0;
            trail.minVertexDistance = 0.001f;
            trail.enabled = false;
            trail.time = 1.1780972f;
            trail.material = BaseGlobalMaterialsManager.Instance.GhostTrailMat2;

            return trail;
        }
        
        
        /// <summary>
        /// Figures out where each spirally point is and adds it to a list, creating a curve from the intended LineRenderer points.
        /// </summary>
        void DrawCurve()
        {
            _curvePositions = new List<Vector3>(50);
            
            _curveOffset = DetermineCurveOffset(_startPoint.GlobalPos, _endPoint.GlobalPos);
            
            for (int i = 0; i < 50; i++)
            {
                // Both control points are the same, so the bend is set by the one random offset;
                // with t = i/50 for i = 0..49 the last point stops short of the exact end.
                Vector3 curvePoint = CubicCurve(_startPoint.GlobalPos, _startPoint.GlobalPos + _curveOffset, _startPoint.GlobalPos + _curveOffset, _endPoint.GlobalPos, i / 50f);  
                _curvePositions.Add(curvePoint);
            }
        }
        
        
        private LinePoint GetPointOnMesh(GameObject meshContainer, Transform closestTo = null)
        {
            // With no mesh, the point is the container's own origin.
            if (meshContainer.GetComponentInChildren<MeshFilter>() == null)
            {
                return new LinePoint(meshContainer.transform, Vector3.zero);
            }
            
            Transform nearestTransform = meshContainer.transform;
            Vector3 nearestVertex = Vector3.zero;
            float minDistance = float.PositiveInfinity;
            
            MeshFilter[] meshes = meshContainer.GetComponentsInChildrenOnLayer<MeshFilter>("CADModel");

            foreach (MeshFilter mesh in meshes)
            {
                Mesh filter = mesh.mesh;
                Vector3 localCoordinates;

                if (closestTo != null)
                {
                    localCoordinates = mesh.transform.InverseTransformPoint(closestTo.RendererBounds().center);
                }
                else
                {
                    localCoordinates = mesh.transform.InverseTransformPoint(meshContainer.transform.RendererBounds().center);
                }

                // Have to smartly decide how often to check mesh vertices
                int skip = filter.vertexCount >= 10 ?  Mathf.RoundToInt(filter.vertexCount / 10f) : 1;
   
                for (int x = 0; x < filter.vertexCount; x += skip)
                {
                    // mesh.vertices copies the whole array on each access, so each sampled vertex
                    // costs a full copy.
                    Vector3 newVertex = filter.vertices[x];
                    Vector3 dirFromLocalCenter = localCoordinates - newVertex;

                    float newDistance = dirFromLocalCenter.sqrMagnitude;
                    
                    if (minDistance > newDistance)
                    {
                        minDistance = newDistance ;
                        nearestVertex = newVertex;
                        nearestTransform = mesh.transform;
                    }
                }
            }

            return new LinePoint(nearestTransform, nearestVertex);
        }

        
        private Vector3 DetermineCurveOffset(Vector3 startingPos, Vector3 endingPos)
        {
            if (Vector3.Distance(startingPos, endingPos) < 0.2f ) // No spiral on really small distances.
            {
                return Vector3.zero;
            }

            // Squared distance, clamped to 0.1..1: 0.5 m gives 0.25, and 2 m caps at 1.
            float length = Mathf.Pow(Vector3.Distance(startingPos, endingPos), 2f);
            length = Mathf.Clamp(length, 0.1f, 1f);
            
            float[] offset = new float[3];

            offset[0] = Random.Range(0f, length / 2);
            offset[1] = Random.Range(0f, length / 2);
            // Takes away the squares of the first two parts; with a maximum of 0.5 each, this
            // gives at least length - 0.5, so it can come out negative.
            offset[2] = length - offset[0] * offset[0] - offset[1] * offset[1];
            // Seemingly aimless maths code designed to calculate a FAIRLY random offset of the x, y and z axes that still puts us within the sphere of "max curvature" (the length).
            
            System.Random rnd = new System.Random();
            // Shuffling moves the derived part to a random axis so the bend is not always along z.
            float[] randomisedOffset = offset.OrderBy(i => rnd.Next()).ToArray(); // Make sure that it's random where the 0 ends up and where the squared offset is.
            
            return new Vector3(randomisedOffset[0], randomisedOffset[1], randomisedOffset[2]);
        }
        
       
        /// <summary>
        /// Mathematical functions to approximate a cubic curve from a start-, end point and 2 control points.
        /// </summary>
        private Vector3 CubicCurve(Vector3 start, Vector3 control1, Vector3 control2, Vector3 end, float t)
        {
            return (-start + 3f * (control1 - control2) + end)   * t * t * t + (3f * (start + control2) - 6f * control1) * t * t + 3f *(control1 - start) * t + start;
        }
        
        
        IEnumerator MovePoint()
        {
            // π/2 seconds, matching the time it takes the pulse clock to reach its peak.
            const float maxTime = 1.5707964f;
            do
            {
                DrawCurve();
                _trails[0].transform.position = _startPoint.GlobalPos;
                var elapsedTime = 0f;
                
                do
                {
                    // Each pass along the trail waits for the pulse clock's one-frame start
                    // signal.
                    yield return new WaitUntil(() => _ghostVisuals.StartPulse); // Waiting for green

                    // Should now start going along the path, line trail renderers will show.
                    foreach (TrailRenderer tr in _trails)
                    {
                        tr.enabled = true;
                    }
                    
                    elapsedTime += Time.deltaTime;
                    float timePerCurve =  maxTime/ _curvePositions.Count;
                    for (int i = 0; i < _curvePositions.Count - 1; i++)
                    {
                        Vector3 curvePos = _curvePositions[i];
                        Vector3 nextCurvePos = _curvePositions[i + 1];
                        float distance = Vector3.Distance(nextCurvePos, curvePos);
                        var speed = distance / timePerCurve;
                        // Step size per frame, so each of the 49 segments takes about π/2 / 50
                        // seconds, whatever its length.
                        speed *= Time.deltaTime;
                        
                        // Start moving along the curveData until distance between ghost and next curveData is small enough.
                        do
                        {
                            elapsedTime += Time.deltaTime;
                            _trails[0].transform.position = Vector3.MoveTowards(_trails[0].transform.position, nextCurvePos, speed);
                            yield return null;
                        }
                        while (Vector3.Distance(_trails[0].transform.position, nextCurvePos) > 0.001f);
                        
                        // Set it to the exact position we're going towards to make sure it's aligned.
                        _trails[0].transform.position = nextCurvePos;
                    }
                    
                    // Wait for trailRenderer to be cleared, then reset the ghost to the start and wait for the ghost to stop blinking.
                    yield return new WaitForSeconds(_trails[0].time);
                    foreach (TrailRenderer tr in _trails)
                    {
                        tr.enabled = false;
                    }
                    yield return new WaitForEndOfFrame();
                    // Put back at the start after the trails are disabled, so the jump back draws
                    // no streak.
                    _trails[0].transform.position = _startPoint.GlobalPos;
                    
                    
                } while (elapsedTime / maxTime < 1f);

                yield return null;
            } while (_ghostVisuals.VisualsEnabled);
        }
        

        /// <summary>
        /// The final points for where a line should be 
        /// </summary>
        private readonly struct LinePoint
        {
            /// <summary>
            /// Each LinePoint creates a child GameObject that follows the mesh it sits on; a new
            /// one is made on every Initialise and is not destroyed here.
            /// </summary>
            private readonly GameObject point;
            public Vector3 GlobalPos => point.transform.position;

            public LinePoint(Transform transform, Vector3 vertex)
            {
                point = new GameObject("LinePoint");
                point.transform.parent = transform;
                point.transform.localPosition = vertex;
                point.transform.localScale = Vector3.one;
            }
        }
    }
}
