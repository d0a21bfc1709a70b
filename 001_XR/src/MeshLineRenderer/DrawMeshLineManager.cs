using System.Collections.Generic;
using System.Collections;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Solrelia.OpenXR;
using XR;
using XR.Utility;
using XR.UndoRedo;
using XR.ProductionLayout;
using XR.MultiUserClient;

namespace MeshLineRenderer
{
    // This script should be attached to any empty component, which will serve
    // as a parent for the Sealer Gun Lines
    public class DrawMeshLineManager : MonoBehaviour
    {
        public static string XML_FILENAME = "toolLines.xml";
        private const float MINIMUM_MOVE_DISTANCE = .01f;

        public static DrawMeshLineManager Instance;

        // Mesh Line Prefab
        [SerializeField] private Material _lineRendererMaterial;
        [SerializeField] private Material _splineLineRendererMaterial;
        [Header("Spline Line End Markers")]
        [SerializeField] private GameObject _triangleLineMarker;
        [SerializeField] private GameObject _squareLineMarker;
        [SerializeField] private GameObject _circleLineMarker;
        
        // Lines that are drawn during gameplay
        private readonly List<Vector3> _pointsArray = new();
        // Queue for asynchronous clients
        private readonly Queue<KeyValuePair<int, Vector3[]>> _lineQueue = new();
        // Width of the line
        private float _width = 0.01f;
        // Colour of the line
        private Color _color = Color.magenta;
        // Line instance ID
        private int _instanceId = 1;
        private int _lastClientId = -1;

        private bool _hasInitialised;

        private Transform _lineParent;
        private Transform _rayOrigin;

        private readonly List<MeshLineRenderer> _allToolLines = new();
        private readonly List<int> _removedLineIndexes = new();

        private readonly List<MeshLine> _lineData = new();
        private readonly List<int> _usedInstanceIds = new();

        private GestureManager _gestureManager;
        private GazeRayHandler _pointerRayHandler;
        private MeshLineRenderer _localLine;
        private MeshLineRenderer _clientLine;

        private readonly List<List<Vector3>> _allLinePoints = new();
        
        // For connecting to the EventManager in the server
        private ILayoutActionListener _actionListener;

        private RaycastHit _hitInfo;
        private Vector3 _previousPoint;
        private bool _active;
        private bool _drawing;
        private bool _queueing;
        private bool _drawingClient;
        private bool _isHit;
        private bool _canStartDrawing;
        private bool _isErasing;

        private LineType _currentlySelectedLineType;

        /// <summary>
        /// Erases all Sealer Lines in the Layout and sends the action to the server (if needed)
        /// </summary>
        public void EraseLines(bool isUserInvoked = false)
        {
            if (isUserInvoked)
            {
                // Must run before the clears below because it reads _lineData.
                CreateEraseAllUndoAction();
            }

            // Delete all Gun Lines
            foreach (Transform line in _lineParent)
            {
                Destroy(line.gameObject);
            }

            _allToolLines.Clear();
            _removedLineIndexes.Clear();
            _usedInstanceIds.Clear();
            _lineData.Clear();
            // Resetting this means the next queued segment always creates a new line, even if its
            // id matches the last one.
            _lastClientId = -1;

            // Only the presenter broadcasts changes, so clients applying received actions do not
            // echo them back.
            if (_actionListener != null && MultiUserManager.Instance.IsPresenter)
            {
                _actionListener.EraseSealerLines();
            }
        }

        /// <summary>
        /// Allows client tracking to be activated/deactivated externally.
        /// </summary>
        /// <param name="active">true if client tracking should be active, false if not.</param>
        public void SetActiveState(bool active)
        {
            _active = active;
        }

        /// <summary>
        /// Removes a specific line from rendering, and never spawn any segments with the same ID
        /// </summary>
        public void RemoveAndForgetLine(int instanceId)
        {
            EraseClientLine(instanceId, true);
            _lastClientId = -1;
        }

        /// <summary>
        /// Creates a sealer gun line from the given combination of segments directly, as though all
        /// segments had been queued one after the other.
        /// </summary>
        /// <param name="instanceId">unique line instance id</param>
        /// <param name="segmentData">array of encoded segment data</param>
        public void CreateLineFromSegmentData(int instanceId, Vector3[][] segmentData)
        {
            foreach(var s in segmentData)
            {
                EnqueueLineSegment(instanceId, s);
                if (_actionListener != null && MultiUserManager.Instance.IsPresenter)
                {
                    _actionListener.SealerGunLine(instanceId, s);
                }
            }
        }

        /// <summary>
        /// Erase a specific client line from the layout
        /// </summary>
        /// <param name="instanceId">Instance ID of line - used as its name</param>
        public void EraseClientLine(int instanceId, bool forget = false)
        {
            if(forget)
            {
                // Forgetting clears the block so the id can be drawn again. Otherwise the id is
                // blocked so that late segments are dropped.
                if(_removedLineIndexes.Contains(instanceId))
                {
                    _removedLineIndexes.Remove(instanceId);
                }

            }
            else
            {
                if(!_removedLineIndexes.Contains(instanceId))
                {
                    _removedLineIndexes.Add(instanceId);
                }
            }

            MeshLineRenderer lineToDestroy = null;
            foreach(MeshLineRenderer l in _allToolLines)
            {
                if(l.LineIndex == instanceId)
                {
                    lineToDestroy = l;
                    break;
                }
            }

            if (lineToDestroy != null)
            {
                _allToolLines.Remove(lineToDestroy);
                Destroy(lineToDestroy.gameObject);
                CleanUpErasedLineData(instanceId);
            }

            if (_actionListener != null && MultiUserManager.Instance.IsPresenter)
            {
                // A negative id tells receivers to forget the line, meaning later segments with
                // that id are no longer blocked.
                _actionListener.EraseSealerLine(forget ? -instanceId : instanceId);
            }
        }

        /// <summary>
        /// Sets the ray origin for drawing, if different to the controller anchor.
        /// </summary>
        /// <param name="rayOrigin">The new transform to use as the ray origin.</param>
        public void SetRayOrigin(Transform rayOrigin)
        {
            _rayOrigin = rayOrigin;
        }

        /// <summary>
        /// Set the width of the line line from outside the script 
        /// </summary>
        /// <param name="width">The width of the line</param>
        public void SetWidth(float width)
        {
            _width = width;
        }

        /// <summary>
        /// Enqueue the given line segment, if the instance ID is not
        /// flagged for removal.
        /// </summary>
        /// <param name="instanceId">instance id of segment</param>
        /// <param name="points">points in segment</param>
        public void ReceiveSegment(int instanceId, Vector3[] points)
        {
            // Segments for lines erased locally are dropped, so late network data cannot recreate
            // them.
            if (_removedLineIndexes.Contains(instanceId))
            {
                return;
            }

            EnqueueLineSegment(instanceId, points);
        }

        /// <summary>
        /// Set the color of the mesh line
        /// </summary>
        /// <param name="colour">The color of the line</param>
        public void SetColour(Color colour)
        {
            _color = colour;
        }

        /// <summary>
        /// Sets whether this line is active or not
        /// </summary>
        /// <param name="state">True = line is active, False = line isn't active</param>
        public void SetLineColliderStates(bool state)
        {
            _isErasing = state;

            // Set currently drawn lines active state
            foreach (MeshLineRenderer line in _allToolLines)
            {
                line.SetColliderState(state);
            }
        }

        /// <summary>
        /// Sets the currently selected line type
        /// </summary>
        /// <param name="type">The selected line type</param>
        public void SetSelectedLineType(LineType type)
        {
            _currentlySelectedLineType = type;
        }

        /// <summary>
        /// Return all traced lines as a list of Mesh Line objects
        /// </summary>
        /// <returns>List of MeshLine objects, holding the positional and shape/colour/width data</returns>
        public ToolLines SaveToolLinesToLayout()
        {
            // Returns the live list rather than a copy, and null when there are no lines.
            return _lineData.Count > 0 ? new ToolLines { Lines = _lineData } : null;
        }

        /// <summary>
        /// Load in lines 
        /// </summary>
        /// <param name="lines">The lines to load back in</param>
        public void LoadToolLinesFromLayout(ToolLines linesData)
        {
            foreach (MeshLine line in linesData.Lines)
            {
                // Re-adds the two-entry header so stored segments follow the same queue path as
                // network segments.
                Vector3[] encoded = EncodeLineSegmentData(line.LinePositions.Count, line.LinePositions, line.LineType,
                    line.LineColour, line.Width, line.EndSegment);
                EnqueueLineSegment(line.InstanceId, encoded);
            }
        }

        /// <summary>
        /// Returns the appropriate scriptable object that corresponds with the currently
        /// selected line on the toolbelt to be used for the Line End Marker. This should
        /// be called after the user completes drawing of a Spline Line.
        /// </summary>
        public GameObject GetSplineLineEndMarker(LineType type)
        {
            return type switch
            {
                LineType.Triangle => _triangleLineMarker,
                LineType.Square => _squareLineMarker,
                LineType.Circle => _circleLineMarker,
                _ => null
            };
        }

        private IEnumerator AddPointsToClientLine(MeshLineRenderer line, Vector3[] pointsArray, bool finalSegment)
        {
            _drawingClient = true;

            try
            {
                for (var i = 0; i < pointsArray.Length; i++)
                {
                    // Stops adding points if the line was erased mid-draw. In that case FinishLine
                    // is not called.
                    if (_removedLineIndexes.Contains(line.LineIndex))
                    {
                        yield break;
                    }

                    line.AddPoint(pointsArray[i]);
                    // Check this value to slow down the draw of the line every few points
                    if (i % 10 == 0)
                    {
                        yield return null;
                    }
                }

                _clientLine = line;
            }
            finally
            {
                _drawingClient = false;
            }

            // Runs after the finally block, so _drawingClient is already false when the line is
            // finished.
            if (finalSegment)
            {
                _clientLine.FinishLine();
            }
        }

        // Add points onto end of the line
        private IEnumerator DrawClientLine()
        {
            _queueing = true;

            // Only one segment is drawn at a time, so a line's points are appended in queue order.
            yield return new WaitUntil(() => !_drawingClient);
            KeyValuePair<int, Vector3[]> line = _lineQueue.Dequeue();

            if (_removedLineIndexes.Contains(line.Key))
            {
                _queueing = false;
                yield break;
            }

            // Remove the first two elements of the array as requn'd for mesh line information
            Vector3[] pointsArray = new Vector3[line.Value.Length - 2];
            // Skips the two header entries, so segment data shorter than 2 would make a negative
            // array length.
            Array.Copy(line.Value, 2, pointsArray, 0, line.Value.Length - 2);

            // Grab some information stored within the array
            // Line width
            // Colour
            // How many points are in the line
            float currentWidth = _width;
            // CreateLine reads the shared width, colour and type fields, so they are set
            // temporarily from the segment header and restored below.
            _width = line.Value[0].y;
            Color currentColour = _color;
            // Unpacks the 0xRRGGBB value written by EncodeLineSegmentData, e.g. 16744192 gives
            // r=1, g=127/255, b=0. The value travels as a float, which holds integers up to 2^24
            // exactly, so 24-bit colours survive.
            float r = ((int)line.Value[0].z >> 16 & 0xFF) / 255f;
            float g = ((int)line.Value[0].z >> 8 & 0xFF) / 255f;
            float b = ((int)line.Value[0].z & 0xFF) / 255f;
            _color = new(r, g, b);
            // Type
            LineType currentLineType = _currentlySelectedLineType;
            _currentlySelectedLineType = (LineType)line.Value[1].x;
            // The line was complete so we need to finish rendering the line immediately
            var isComplete = line.Value[1].y == 1;

            // Save the line points and type/width/colour etc
            var positions = new List<Vector3>();
            positions.AddRange(pointsArray);
            _lineData.Add(GenerateLineData(positions, line.Key, _currentlySelectedLineType, _width,
                _color, isComplete));

            // Check if new line has been created and is not just points on existing line
            if (line.Key != _lastClientId)
            {
                _lastClientId = line.Key;
                StartCoroutine(AddPointsToClientLine(CreateLine(line.Key), pointsArray, isComplete));
            }
            else
            {
                StartCoroutine(AddPointsToClientLine(_clientLine, pointsArray, isComplete));
            }

            // Restore settings (topostion doing this has the interesting effect of being able to change the objects settings whilst
            // the object is rendering assuming it is already rendering and this will not stop it, but on the next one it will update)
            _color = currentColour;
            _width = currentWidth;
            _currentlySelectedLineType = currentLineType;

            _queueing = false;
        }

        // Create a new mesh renderer line object
        private MeshLineRenderer CreateLine(int instanceId)
        {
            // Create the new line object
            var newLineObject = new GameObject("SealerGunLine" + instanceId);
            newLineObject.transform.parent = _lineParent;
            newLineObject.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            newLineObject.transform.localScale = Vector3.one;

            // Attach a mesh filter and renderer to the line object
            newLineObject.AddComponent<MeshFilter>();
            MeshRenderer meshRenderer = newLineObject.AddComponent<MeshRenderer>();

            Debug.Log($"[Tools] CreateLine({instanceId}), {newLineObject.transform.FullPath()}, comp={BaseComponentManagerBase.Instance.transform.position}, line={newLineObject.transform.position}");

            // Set the material and color of the mesh renderer
            Material matToApply;
            matToApply = _currentlySelectedLineType == LineType.FlatRibbon ? new Material(_lineRendererMaterial) : new Material(_splineLineRendererMaterial);
            matToApply.color = _color;
            meshRenderer.material = matToApply;

            // Attach the Mesh Line Renderer and set width
            MeshLineRenderer newLine = newLineObject.AddComponent<MeshLineRenderer>();
            newLine.SetWidth(_width);
            newLine.SetType(_currentlySelectedLineType);
            newLine.LineIndex = instanceId;

            _allToolLines.Add(newLine);

            return newLine;
        }

        // Send the segment of line to the server for others to see
        private void SendLineSegment(int instanceId, List<Vector3> points, LineType type)
        {
            var pointCount = points.Count;
            if (pointCount > 0 && _actionListener != null && MultiUserManager.Instance.IsPresenter)
            {
                Vector3[] toSend = EncodeLineSegmentData(pointCount, points, type, _color, _width, !_drawing);
                _actionListener.SealerGunLine(instanceId, toSend);
            }
        }

        /// <summary>
        /// Encode the given data into a line segment Vector3[] object for shaping
        /// sealer gun lines. See SealerGunEventType point structure.
        /// </summary>
        /// <param name="points">list of line points</param>
        /// <param name="type">spline type of line</param>
        /// <returns>encoded Vector3[] that represents a single line segment</returns>
        public Vector3[] EncodeLineSegmentData(int numberOfPoints, List<Vector3> points, 
            LineType type, Color colour, float width, bool finalSegment)
        {
            // Packs RGB as 0xRRGGBB, e.g. (1, 0.5, 0) gives 255<<16 | 127<<8 | 0 = 16744192. Alpha
            // is dropped.
            var colourInt = (int)(colour.r * 255f);
            colourInt = (colourInt << 8) + (int)(colour.g * 255f);
            colourInt = (colourInt << 8) + (int)(colour.b * 255f);

            // Pack the first Vector3 with metadata (num of points, width, colour)
            var firstPoint = new Vector3(numberOfPoints, width, colourInt);
            // Inserts into the caller's list, so the passed list gains two header entries. Pass a
            // copy if the points are still needed afterwards.
            points.Insert(0, firstPoint);

            // Pack second point with line type, and whether it's the end segment or not
            var secondPoint = new Vector3((int)type, finalSegment ? 1 : 0, 0f);
            points.Insert(1, secondPoint);

            return points.ToArray();
        }

        /// <summary>
        /// Enqueue the given line segment for drawing to screen.
        /// If it's a new line, register it as already existing.
        /// </summary>
        /// <param name="instanceId">instance id of line.</param>
        /// <param name="points">encoded point data.</param>
        private void EnqueueLineSegment(int instanceId, Vector3[] points)
        {
            if(!_usedInstanceIds.Contains(instanceId))
            {
                _usedInstanceIds.Add(instanceId);
            }

            KeyValuePair<int, Vector3[]> newLine = new(instanceId, points);
            _lineQueue.Enqueue(newLine);
        }

        // Generate a mesh line data object to save to the layout
        private MeshLine GenerateLineData(List<Vector3> points, int instanceId, LineType type, float width, Color colour, bool endSegment)
        {
            List<string> positionStrings = new();

            foreach(Vector3 p in points)
            {
                positionStrings.Add(p.ToFullString());
            }

            return new()
            {
                InstanceId = instanceId,
                LineTypeString = type.ToString(),
                Width = width,
                ColourString = colour.ToRGBAString(),
                EndSegment = endSegment,
                PositionStrings = positionStrings
            };
        }

        private void StartDrawing()
        {
            const int UI_LAYER = 5;

            // Drawing never starts when the pointer is over UI, a panel title bar or a remote user
            // avatar.
            if (_pointerRayHandler.IsOnUI)
            {
                return;
            }

            if(_isHit 
                && (_hitInfo.transform.gameObject.layer == UI_LAYER
                    || _hitInfo.collider.CompareTag("PanelTitleBar")
                    || _hitInfo.transform.gameObject.GetComponentInParent<RemoteUserBehaviour>() != null))
            {
                return;
            }

            // Skips ids already taken by local or received lines so that no two lines share a
            // name.
            while (_usedInstanceIds.Contains(_instanceId))
            {
                _instanceId++;
            }

            // Create a new line and start the drawing process
            _localLine = CreateLine(_instanceId);
            _usedInstanceIds.Add(_instanceId);
            _drawing = true;
        }

        private void StopDrawing()
        {
            // Finish the line and allow removal of controller tracking component
            _localLine.FinishLine();
            _drawing = false;

            // Also runs when the final buffer is empty but earlier segments were sent, so the last
            // stored entry is the one marked final.
            if (_pointsArray.Count > 0 || _allLinePoints.Count > 0)
            {
                _allLinePoints.Add(new List<Vector3>(_pointsArray));
                // Save the line for layout saving purposes
                _lineData.Add(GenerateLineData(_pointsArray, _instanceId, _currentlySelectedLineType, 
                    _width, _color, true));
                SendLineSegment(_instanceId, _pointsArray, _currentlySelectedLineType);
            }

            // When the user lifts off the trigger, push all encoded line segments to the 
            // Undo Action Stack 
            var numLines = _allLinePoints.Count;
            if (numLines > 0)
            {
                Vector3[][] encodedSegments = new Vector3[numLines][];
                for (var i = 0; i < numLines; i++)
                {
                    // Encoding mutates each buffered list by inserting headers. This is safe
                    // because the lists are cleared just after.
                    encodedSegments[i] = EncodeLineSegmentData(_allLinePoints[i].Count, _allLinePoints[i], _currentlySelectedLineType, _color, _width, i == numLines - 1);
                }

                UndoManager.Instance.Add(new ToolLineAddAction(_instanceId, encodedSegments));
                UndoManager.Instance.SetState(true);

                if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
                {
                    ApplicationManager.Instance.UndoActionListener?.ToolLineAdd(_instanceId, encodedSegments);
                }

                _allLinePoints.Clear();
            }

            _pointsArray.Clear();

            // Advances the id so the next stroke starts after this one. StartDrawing skips any ids
            // already used.
            _instanceId++;
        }

        private void EraseDrawing()
        {
            if (!_isHit)
            {
                return;
            }

            Transform hit = _hitInfo.transform;
            if (!hit.TryGetComponent(out MeshLineRenderer meshLineRenderer))
            {
                return;
            }

            int eraseId = meshLineRenderer.LineIndex;
            Vector3[][] segmentData = CreateSegmentData(meshLineRenderer);
            UndoManager.Instance.Add(new ToolLineEraseAction(eraseId, segmentData));
            UndoManager.Instance.SetState(true);
            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                ApplicationManager.Instance.UndoActionListener?.ToolLineErase(eraseId, segmentData);
            }
            // The undo action is recorded before the renderer is destroyed, because
            // CreateSegmentData reads its points.
            _allToolLines.Remove(meshLineRenderer);
            Destroy(meshLineRenderer.gameObject);
            CleanUpErasedLineData(eraseId);
            // Forces the next received segment to create a new line rather than extend one that
            // may have been erased.
            _lastClientId = -1;

            if (_actionListener != null && MultiUserManager.Instance.IsPresenter)
            {
                _actionListener.EraseSealerLine(eraseId);
            }
        }

        private Vector3[][] CreateSegmentData(MeshLineRenderer meshLineRenderer)
        {
            const int PACKED_UNIT_MAX = 108; // Maximum number of points per segment

            var points = meshLineRenderer.Points;
            // For example, 250 points gives ceil(250/108) = 3 segments: two full segments of 108
            // points and a final segment of 34 points.
            var numberOfSegments = Mathf.CeilToInt(points.Length / (float)PACKED_UNIT_MAX);

            Vector3[][] encodedSegments = new Vector3[numberOfSegments][];

            // Discard last segment as it will never be complete.
            numberOfSegments--;

            for (int i = 0; i < numberOfSegments; i++)
            {
                // Create array limited to PACKED_UNIT_MAX length
                // and put the points in 
                encodedSegments[i] = EncodeLineSegmentData(PACKED_UNIT_MAX,
                    new List<Vector3>(points[(PACKED_UNIT_MAX * i)..(PACKED_UNIT_MAX * (i + 1))]),
                    meshLineRenderer.LineType, meshLineRenderer.Colour,
                    meshLineRenderer.Width, false);
            }

            // Force creation of final segment.
            encodedSegments[numberOfSegments] = EncodeLineSegmentData(points.Length % PACKED_UNIT_MAX,
                    new List<Vector3>(points[(PACKED_UNIT_MAX * numberOfSegments)..]),
                    meshLineRenderer.LineType, meshLineRenderer.Colour,
                    meshLineRenderer.Width, true);

            return encodedSegments;
        }

        private void CleanUpErasedLineData(int instanceId)
        {
            _lineData.RemoveAll(line => line.InstanceId == instanceId);

            // Removes only the first matching id, which is fine because ids are added only when
            // absent. Breaking right after Remove avoids modifying the list during further
            // enumeration.
            foreach (int id in _usedInstanceIds)
            {
                if (id == instanceId)
                {
                    _usedInstanceIds.Remove(id);
                    break;
                }
            }
        }

        // Handle the logic to switch between the three states.
        private void TriggerUpdate(bool triggerIsDown)
        {
            if (!_active)
            {
                return;
            }

            if (triggerIsDown)
            {
                if (_isErasing)
                {
                    //Erasing mode
                    EraseDrawing();
                }
                else
                {
                    StartDrawing();
                }
            }
            else if (_drawing)
            {
                StopDrawing();
            }
        }

        public void Initialise(ToolManager toolManager)
        {
            // Guards against subscribing to the trigger event twice.
            if (!_hasInitialised)
            {
                Instance = this;

                _gestureManager = GestureManager.Instance;
                _pointerRayHandler = GazeManager.Instance.PointerRay;
                _actionListener = ApplicationManager.Instance.LayoutActionListener;

                _gestureManager.PrimaryControllerGestureHandler.TriggerStateChanged += TriggerUpdate;

                _lineParent = toolManager.SealerGunLineParent;
                // Parenting under the component root makes local line points line up with
                // component-space coordinates.
                _lineParent.transform.SetParent(BaseComponentManagerBase.Instance.transform, false);
                _lineParent.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                _lineParent.localScale = Vector3.one;

                _hasInitialised = true;
            }
        }

        // Collate all of the line data into an undo action and send it to the server
        private void CreateEraseAllUndoAction()
        {
            // Create a dictionary with a list of Vector3 arrays for each instance id
            Dictionary<int, List<Vector3[]>> pointData = new();
            foreach(var line in _lineData)
            {
                if(!pointData.ContainsKey(line.InstanceId))
                {
                    pointData.Add(line.InstanceId, new List<Vector3[]>());
                }

                // Restores order per line: a non-final segment that arrives after the final one is
                // inserted before it, keeping the final segment last.
                if(!line.EndSegment && pointData[line.InstanceId].Count > 0)
                {
                    List<Vector3[]> toCheck = pointData[line.InstanceId];
                    // Index [1].y is the final-segment flag in the encoded header.
                    if (toCheck[^1][1].y == 1)
                    {
                        Debug.Log($"[Tools] Warning - segment data is not correctly ordered!");
                        pointData[line.InstanceId].Insert(pointData[line.InstanceId].Count - 1, 
                            Instance.EncodeLineSegmentData(line.LinePositions.Count, line.LinePositions, line.LineType, 
                                                               line.LineColour, line.Width, line.EndSegment));
                        continue;
                    }
                }

                pointData[line.InstanceId].Add(Instance.EncodeLineSegmentData(line.LinePositions.Count, line.LinePositions, line.LineType,
                    line.LineColour, line.Width, line.EndSegment));
            }


            // stupid inability to call GetEnumerable of Dictionary in ValueType/Tuple format.
            (int, Vector3[][])[] toolLineDataTransfer = new (int, Vector3[][])[pointData.Count];
            var count = 0;
            foreach (var sc in pointData)
            {
                toolLineDataTransfer[count].Item1 = sc.Key;
                toolLineDataTransfer[count].Item2 = sc.Value.ToArray();
                count++;
            }

            UndoManager.Instance.Add(new ToolLineEraseAllAction(toolLineDataTransfer));
            UndoManager.Instance.SetState(true);

            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                ApplicationManager.Instance.UndoActionListener?.ToolLineEraseAll(toolLineDataTransfer);
            }
        }

        // Update is called once per frame
        private void Update()
        {
            _isHit = _pointerRayHandler.IsHit;
            _hitInfo = _pointerRayHandler.Hit;

            if (_drawing)
            {
                if (_localLine == null)
                {
                    return;
                }

                // Points are stored in component space so they match lines parented under the
                // component root.
                Vector3 parentPoint = _rayOrigin.position.ToComponentSpace();

                // Points closer than 1 cm to the last accepted point are ignored, which limits the
                // point count.
                if (Vector3.Distance(parentPoint, _previousPoint) < MINIMUM_MOVE_DISTANCE)
                {
                    return;
                }

                _previousPoint = parentPoint;

                _localLine.AddPoint(parentPoint);
                _pointsArray.Add(parentPoint);

                const int SEALERGUN_SEGMENT_MAX_POINTS = 108; // Reach 108 points then send the line to clients

                // Triggers at 109 points, one more than the named maximum. That segment is sent
                // and stored, then drawing continues into a fresh buffer.
                if (_pointsArray.Count > SEALERGUN_SEGMENT_MAX_POINTS)
                {
                    _allLinePoints.Add(new List<Vector3>(_pointsArray));

                    // Save the line for layout saving purposes
                    _lineData.Add(GenerateLineData(_pointsArray, _instanceId, _currentlySelectedLineType,
                        _width, _color, false));

                    SendLineSegment(_instanceId, _pointsArray, _currentlySelectedLineType);
                    _pointsArray.Clear();
                }
            }

            if (!_canStartDrawing)
            {
                // Queued segments are not drawn until the application reports everything is
                // loaded.
                if (ApplicationManager.Instance.IsEverythingLoaded)
                {
                    _canStartDrawing = true;
                }
                   
            }
            else if (!_queueing && !_drawingClient && _lineQueue.Count > 0)
            {
                _queueing = true;
                StartCoroutine(DrawClientLine());
            }
        }

        private void OnDestroy()
        {
            _gestureManager.PrimaryControllerGestureHandler.TriggerStateChanged -= TriggerUpdate;
        }
    }
}
