using Cintoo.Viewer.Scene;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Solrelia.Minimap;
using UnityEngine;

namespace DalriRa
{
    public partial class MeshPartProcessor : MonoBehaviour
    {
        [SerializeField] private CintooMaterialManager _cintooMaterialManager;

        /// <summary>
        /// The nodes that are currently active in the visualisation.
        /// </summary>
        private List<string> _activeCintooNodes = new List<string>();
        /// <summary>
        /// Stores all MeshPart Handlers that are dynamically created, under the parent Cintoo meshes.
        /// </summary>
        private Dictionary<string, MeshPartHandler[]> _meshPartDictionary = new Dictionary<string, MeshPartHandler[]>();
        /// <summary>
        /// Stores node entries so we have access to some important values during threading.
        /// </summary>
        private Dictionary<string, ICintooNode> _cintooNodeDictionary = new Dictionary<string, ICintooNode>();
        /// <summary>
        /// The constant scalar value that we multiply the number of cores on the device by to get the number of threads to create,
        /// </summary>
        private int _threadCountModifier = 2;
        /// <summary>
        /// The time in milliseconds to sleep when not processing.
        /// </summary>
        private int _threadSleepTime = 5;
        /// <summary>
        /// The threads list that are dynamically created.
        /// </summary>
        private List<Thread> _processingThreads = new List<Thread>();

        /// <summary>
        /// Used for queueing MeshParts that still need processing.
        /// </summary>
        private object _toProcessLock = new object();
        /// <summary>
        /// Used to process the MeshParts that are currently being processed.
        /// </summary>
        private object _processingLock = new object();
        /// <summary>
        /// The queue used for processing queue 1st.
        /// </summary>
        private Queue<System.Tuple<string, uint>> _priorityQueue = new Queue<System.Tuple<string, uint>>();
        /// <summary>
        /// A list of Mesh Parts already within the priority queue. Quicker to look up a list.
        /// </summary>
        private List<System.Tuple<string, uint>> _priorityQueueMeshParts = new List<System.Tuple<string, uint>>();
        /// <summary>
        /// The queue to determine what should be processed first.
        /// </summary>
        private Queue<System.Tuple<string, uint>> _toProcessQueue = new Queue<System.Tuple<string, uint>>();
        /// <summary>
        /// The mesh parts to process, keyed by base ID and colour ID.
        /// </summary>
        private Dictionary<System.Tuple<string, uint>, MeshPart> _toProcessDictionary = new Dictionary<System.Tuple<string, uint>, MeshPart>();
        /// <summary>
        /// The list of mesh parts currently being processed.
        /// </summary>
        private List<System.Tuple<string, uint>> _processingMeshParts = new List<System.Tuple<string, uint>>();
        /// <summary>
        /// This is the collection of processed mesh parts waiting to be assigned on the main thread.
        /// Main thread access in coroutine, new thread access out of coroutine.
        /// </summary>
        private ConcurrentQueue<System.Tuple<string, uint, ProcessedMeshPart>> _concurrentUpdateQueue = new ConcurrentQueue<System.Tuple<string, uint, ProcessedMeshPart>>();

        private const float COLOUR_DIVISION_VALUE = 255;
        private const float INTENSITY_DIVISION_VALUE = 65535f;

        /// <summary>
        /// Whether we are currently processing mesh parts, including Coroutine and Threads.
        /// </summary>
        private bool _processing = false;

        private Stopwatch _timer = new Stopwatch();
        /// <summary>
        /// 11 ms is about one frame at 90 FPS (1000 / 90 ≈ 11.1).
        /// </summary>
        private int _thresholdMS = 11; // Fits for 90 FPS, "safe zone"

        /// <summary>
        /// Struct that represents the set of objects required to visually update a mesh part.
        /// </summary>
        public struct ProcessedMeshPart
        {
            public Vector3[] Vertices;
            public Vector3[] Normals;
            public Color[] Colours;
            public int[] Indices;
            public MeshTopology MeshTopology;
            public bool RecalculateNormals;
            public bool HasColours;

            public uint ColourID;
            public Color UniqueColour;
            public int LOD;

            public int MaterialIndex;
        }

        /// <summary>
        /// Adds a Cintoo Node entry to the MeshPart Processor, to access later.
        /// </summary>
        /// <param name="cintooNode">The Cintoo node that we want to add.</param>
        public void AddCintooNodeEntry(ICintooNode cintooNode)
        {
            _cintooNodeDictionary.Add(cintooNode.GetCintooNodeID(), cintooNode);
            // The handler array is sized from the part count, so every part index must be smaller
            // than it.
            _meshPartDictionary.Add(cintooNode.GetCintooNodeID(), new MeshPartHandler[(int)cintooNode.GetCintooMeshPartCount()]);
        }

        /// <summary>
        /// Sets the thread count modifier value.
        /// </summary>
        /// <param name="threadCountModifier">The new modifier value.</param>
        public void SetThreadCountModifier(int threadCountModifier) => _threadCountModifier = threadCountModifier;

        /// <summary>
        /// Starts the coroutine and creates/refreshes thread values.
        /// </summary>
        public void StartProcessing()
        {
            // The coroutine sets _processing; a second call in the same frame, before it has run,
            // could start a second coroutine.
            if (_processing == false)
            {
                StartCoroutine(MeshPartProcessingCoroutine());
                CreateProcessingThreads();
            }
        }

        /// <summary>
        /// Fully ends the mesh part  processing.
        /// </summary>
        public void StopProcessing()
        {
            // Cleared first so the worker loops and the coroutine exit; the Join below waits on
            // this flag.
            _processing = false;

            _timer.Stop();

            //Hide all active nodes
            int length = _activeCintooNodes.Count;
            // Walks backwards because NodeVisibilityChanged removes entries from this list.
            for (int i = length - 1; i >= 0; i--)
            {
                NodeVisibilityChanged(_activeCintooNodes[i], false, false);
            }

            lock (_toProcessLock) { _activeCintooNodes.Clear(); }

            //Clean up the active dictionaries/lists
            lock (_toProcessLock)
            {
                _priorityQueue.Clear();
                _priorityQueueMeshParts.Clear();
                _toProcessQueue.Clear();
                _toProcessDictionary.Clear();
            }
            lock (_processingLock)
            {
                _processingMeshParts.Clear();
            }
            _concurrentUpdateQueue.Clear();

            //Clear out references
            _meshPartDictionary.Clear();
            _cintooNodeDictionary.Clear();

            //Wait for thread to end
            for (int i = 0; i < _processingThreads.Count; i++)
            {
                _processingThreads[i].Join();
            }

            Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// Adds a Mesh Part to process, based off the base node ID, and the unique colourID within the node.
        /// </summary>
        /// <param name="meshPart">The mesh part to process if needed.</param>
        public void AddForProcessing(ref MeshPart meshPart)
        {
            lock (_toProcessLock)
            {
                System.Tuple<string, uint> key = new (meshPart.meshId, meshPart.id);
                // A newer copy of a queued part replaces the older one without queueing it twice,
                // so only the latest data is processed.
                if (_toProcessDictionary.ContainsKey(key) == true)
                {
                    _toProcessDictionary[key] = meshPart;
                    return;
                }

                _toProcessQueue.Enqueue(key);
                _toProcessDictionary.Add(key, meshPart);
            }
        }

        /// <summary>
        /// Called when the visibility of a given node changes.
        /// </summary>
        /// <param name="node">The string ID of the node.</param>
        /// <param name="visible">Whether to set it visible or not.</param>
        /// <param name="unloadUnusedAssets">Bool denoted whether to unload unused assets upon visibility change. False for now for performance reasons.</param>
        public void NodeVisibilityChanged(string node, bool visible, bool unloadUnusedAssets = true)
        {
            if (visible)
            {
                if (_activeCintooNodes.Contains(node) == false)
                {
                    lock (_toProcessLock) { _activeCintooNodes.Add(node); }

                    if (_cintooNodeDictionary.ContainsKey(node) == true)
                    {
                        //Create instance material
                        if (_cintooNodeDictionary[node].GetCintooNodeType() == CintooNodeType.Model)
                        {
                            _cintooMaterialManager.CreateModelMaterialInstances(_cintooNodeDictionary[node].GetCintooNodeData().CintooMesh as Model);
                        }
                        else if(_cintooNodeDictionary[node].GetCintooNodeType() == CintooNodeType.Scan)
                        {
                            _cintooMaterialManager.CreateScanMaterialInstances(_cintooNodeDictionary[node].GetCintooNodeData().CintooMesh as Scan);
                        }
                    }
                }
            }
            else
            {
                if (_activeCintooNodes.Contains(node) == true)
                {
                    lock (_toProcessLock) { _activeCintooNodes.Remove(node); }

                    //Ensure scan materials are cleared
                    if (_cintooNodeDictionary.ContainsKey(node) == true && _cintooNodeDictionary[node].GetCintooNodeType() == CintooNodeType.Scan)
                    {
                        _cintooMaterialManager.ClearScanMaterials(_cintooNodeDictionary[node].GetCintooNodeData().CintooMesh.id);
                    }

                    //Unload and clear scene mesh handlers
                    if (_meshPartDictionary.ContainsKey(node) == true)
                    {
                        foreach (MeshPartHandler handler in _meshPartDictionary[node])
                        {
                            if (handler != null)
                            {
                                handler.DestroyMeshPartHandler();
                            }
                        }

                        // A fresh array lets the parts be rebuilt once the node is shown again.
                        _meshPartDictionary[node] = new MeshPartHandler[_cintooNodeDictionary[node].GetCintooMeshPartCount()];

                        if (unloadUnusedAssets == true)
                        {
                            Resources.UnloadUnusedAssets();
                        }
                    }
                }
            }

            // Runs on every call, so the node transform follows the visible flag even when the
            // active list did not change.
            if (_cintooNodeDictionary.ContainsKey(node) == true)
            {
                _cintooNodeDictionary[node].GetNodeTransform().gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Coroutine that updates mesh data from Cintoo into Unity structures. Also limited by a threshold in case there are
        /// a lot of structues to update.
        /// </summary>
        private IEnumerator MeshPartProcessingCoroutine()
        {
            _processing = true;
            ProcessedMeshPart currentProcessedMeshPart;

            System.Tuple<string, uint, ProcessedMeshPart> updateObject = null;

            bool meshPartUpdated = false;

            while (_processing)
            {
                _timer.Reset();
                _timer.Start();

                // Always handles at least one item, then keeps going only while under
                // _thresholdMS, so one large part can run past the budget.
                do
                {
                    bool hasObject = _concurrentUpdateQueue.TryDequeue(out updateObject);

                    if (hasObject == false)
                    {
                        //We are done this cycle
                        break;
                    }
                    else if (_activeCintooNodes.Contains(updateObject.Item1))
                    {
                        //Conditions so we know we are in viewing range, and worth processing a given mesh part
                        meshPartUpdated = true;

                        //Get the current mesh part
                        MeshPartHandler handler = GetMeshPartHandler(updateObject.Item1, updateObject.Item2, updateObject.Item3.MaterialIndex);

                        currentProcessedMeshPart = updateObject.Item3;

                        //Update part visuals (models, scans)
                        handler.UpdateMeshPartVisuals(ref currentProcessedMeshPart);
                    }
                }
                while (_timer.ElapsedMilliseconds < _thresholdMS);

                // Update the minimap if there is updated meshparts
                if (meshPartUpdated == true)
                {
                    MinimapManager.Instance.UpdateCamera();
                    // Lets the last processed part's arrays be released once the work is done.
                    currentProcessedMeshPart = default;
                    meshPartUpdated = false;
                }

                _timer.Stop();
                yield return null;
            }

            // Only reached after StopProcessing has already cleared the flag.
            _processing = false;
        }

        /// <summary>
        /// Creates the threads used for mesh part processing.
        /// </summary>
        private void CreateProcessingThreads()
        {
            if (_processingThreads.Count == 0)
            {
                // For example, 8 cores with the default modifier of 2 gives 16 threads.
                int threadCount = SystemInfo.processorCount * _threadCountModifier;

                if (threadCount == 0)
                {
                    threadCount = 1;
                }

                UnityEngine.Debug.LogErrorFormat("Creating {0} Threads", threadCount);

                for (int i = 0; i < threadCount; i++)
                {
                    Thread thread = new Thread(ThreadedMeshPartProcessing);

                    _processingThreads.Add(thread);

                    thread.Start();
                }
            }
            else
            {
                for (int i = 0; i < _processingThreads.Count; i++)
                {
                    // Join waits for the earlier thread to leave its loop before a replacement
                    // starts.
                    _processingThreads[i].Join();
                    _processingThreads[i] = new Thread(ThreadedMeshPartProcessing);
                    _processingThreads[i].Start();
                }
            }
        }

        /// <summary>
        /// This is the function we use to run on a new thread, to process mesh parts.
        /// </summary>
        private void ThreadedMeshPartProcessing()
        {
            MeshPart meshPart = null;
            System.Tuple<string, uint> queueValue = null;
            bool processMeshPart = false;

            while (_processing)
            {
                // Count is read without the lock only as a quick check; both locks are taken with
                // TryEnter, so a busy worker sleeps instead of blocking.
                if (_toProcessDictionary.Count != 0 && Monitor.TryEnter(_processingLock))
                {
                    if (Monitor.TryEnter(_toProcessLock))
                    {
                        //Process the priority queue first, there we know we should skip the check for whether a mesh part is already being processed
                        int priorityQueueCount = _priorityQueue.Count;
                        // Handles at most one priority entry per pass, because of the break below.
                        for (int i = 0; i < priorityQueueCount; i++)
                        {
                            queueValue = _priorityQueue.Dequeue();

                            //Mesh part is already being processed, move on.
                            if (_processingMeshParts.Contains(queueValue) == true)
                            {
                                // Sent to the back so a part that is still being processed is not
                                // worked on by two threads at once.
                                _priorityQueue.Enqueue(queueValue);
                                continue;
                            }

                            if (_activeCintooNodes.Contains(queueValue.Item1))
                            {
                                processMeshPart = true;
                                meshPart = _toProcessDictionary[queueValue];
                                _processingMeshParts.Add(queueValue);
                            }

                            // Parts of inactive nodes are removed without being processed.
                            _toProcessDictionary.Remove(queueValue);
                            _priorityQueueMeshParts.Remove(queueValue);

                            break;
                        }

                        //Loop through until we find a mesh part that is not yet being processed. Each loop pushes the item to the back
                        while (processMeshPart == false && _toProcessQueue.Count != 0) // More efficient than calculating once, this can change often
                        {
                            queueValue = _toProcessQueue.Dequeue();

                            //Mesh part is already in the priority queue, move on.
                            if (_priorityQueueMeshParts.Contains(queueValue) == true)
                                continue;

                            if (_processingMeshParts.Contains(queueValue) == true) //The mesh part is already being processed, so we should put it on the priority queue instead.
                            {
                                // A newer copy of a part still being processed waits on the
                                // priority queue until the current run ends.
                                _priorityQueue.Enqueue(queueValue);
                                _priorityQueueMeshParts.Add(queueValue);
                                continue;
                            }

                            if (_activeCintooNodes.Contains(queueValue.Item1))
                            {
                                processMeshPart = true;
                                meshPart = _toProcessDictionary[queueValue];
                                _processingMeshParts.Add(queueValue);
                            }

                            _toProcessDictionary.Remove(queueValue);
                        }

                        Monitor.Exit(_toProcessLock);
                    }

                    Monitor.Exit(_processingLock);
                }

                //This is so we aren't monopolising the lock, so we can back in and add more mesh parts
                if (processMeshPart)
                {
                    // Done outside both locks so other threads and AddForProcessing are not held
                    // up during conversion.
                    ProcessMeshPart(ref queueValue, ref meshPart);
                    processMeshPart = false;
                    meshPart = null;
                }
                else
                {
                    Thread.Sleep(_threadSleepTime);
                }
            }
        }

        /// <summary>
        /// Processes a given mesh part.
        /// </summary>
        /// <param name="queueValue">The base ID value and the colourID value.</param>
        /// <param name="processingMeshPart">The current mesh part we want to processs.</param>
        private void ProcessMeshPart(ref System.Tuple<string, uint> queueValue, ref MeshPart processingMeshPart)
        {
            if (processingMeshPart.vertices.Count == 0)
            {
                //There are no vertices, so we have an empty mesh part. Need to clear it from the processing and exit
                lock (_processingLock)
                {
                    // An empty part must still leave the in-progress list, or newer copies of it
                    // would stay on the priority queue for good.
                    _processingMeshParts.Remove(queueValue);
                }

                return;
            }

            //Create processed mehs part
            ProcessedMeshPart processedMeshPart = new ProcessedMeshPart();

            int count = processingMeshPart.vertices.Count;
            processedMeshPart.Vertices = new Vector3[count];

            // When normal are defined on all the mesh they will be unique on all the mesh
            processedMeshPart.RecalculateNormals = processingMeshPart.vertices[0].normal == null;
            if (processedMeshPart.RecalculateNormals == false)
            {
                processedMeshPart.Normals = new Vector3[count];
            }

            // Only scans carry vertex colours; model parts are shaded by their material.
            processedMeshPart.HasColours = _cintooNodeDictionary[processingMeshPart.meshId].GetCintooNodeType() == CintooNodeType.Scan;

            bool colorAvailable = false;
            bool intensityAvailable = false;

            if (processedMeshPart.HasColours)
            {
                processedMeshPart.Colours = new Color[count];

                // When colors are defined on all the mesh they will be unique on all the mesh
                colorAvailable = processingMeshPart.vertices[0].color != null;
                intensityAvailable = processingMeshPart.vertices[0].intensity != null;
            }

            Vector3 position = Vector3.zero;
            Vector3 normal = Vector3.zero;
            // Defaults to opaque white, so missing colour or intensity data leaves that channel at
            // 1.
            Color colour = new Color(1, 1, 1, 1);

            int i = 0;

            foreach (Cintoo.Data.Vertex vertex in processingMeshPart.vertices)
            {
                //Process vertices
                position.x = vertex.position.x;
                // Y and Z are swapped to move the source's Z-up axes into Unity's Y-up axes; the
                // normals below get the same swap.
                position.y = vertex.position.z;
                position.z = vertex.position.y;
                processedMeshPart.Vertices[i] = position;

                //Process normals
                if (processedMeshPart.RecalculateNormals == false)
                {
                    normal.x = vertex.normal.x;
                    normal.y = vertex.normal.z;
                    normal.z = vertex.normal.y;
                    processedMeshPart.Normals[i] = normal;
                }

                //Process colours
                if (processedMeshPart.HasColours)
                {
                    if (colorAvailable)
                    {
                        // For example, a red byte of 128 becomes 128 / 255 ≈ 0.502.
                        colour.r = vertex.color.red / COLOUR_DIVISION_VALUE;
                        colour.g = vertex.color.green / COLOUR_DIVISION_VALUE;
                        colour.b = vertex.color.blue / COLOUR_DIVISION_VALUE;
                    }
                    if (intensityAvailable)
                    {
                        // Intensity goes into alpha; for example, 32768 / 65535 ≈ 0.5.
                        colour.a = vertex.intensity.Value / INTENSITY_DIVISION_VALUE;
                    }

                    processedMeshPart.Colours[i] = colour;
                }

                ++i;
            }

            //Process indices
            count = processingMeshPart.primitiveIndices.Count;
            processedMeshPart.Indices = new int[count];

            if (processingMeshPart.primitiveType == MeshPart.PrimitiveType.LINES)
            {
                //Lines keep their index order
                for (i = 0; i < count; i++)
                {
                    processedMeshPart.Indices[i] = (int)processingMeshPart.primitiveIndices[i];
                }
            }
            else
            {
                //Reverse the winding order of each triangle
                for (i = 2; i < count; i += 3)
                {
                    processedMeshPart.Indices[i - 2] = (int)processingMeshPart.primitiveIndices[i];
                    processedMeshPart.Indices[i - 1] = (int)processingMeshPart.primitiveIndices[i - 1];
                    processedMeshPart.Indices[i] = (int)processingMeshPart.primitiveIndices[i - 2];
                }
            }

            processedMeshPart.MeshTopology = processingMeshPart.primitiveType == MeshPart.PrimitiveType.LINES ? UnityEngine.MeshTopology.Lines : MeshTopology.Triangles;

            // With no material id, MaterialIndex stays at 0.
            if (processingMeshPart.materialId != null)
            {
                processedMeshPart.MaterialIndex = (int)processingMeshPart.materialId.Value;
            }

            processedMeshPart.ColourID = processingMeshPart.colorId;
            processedMeshPart.UniqueColour = CintooHelpers.UintToColour(processingMeshPart.colorId);
            processedMeshPart.LOD = processingMeshPart.lod;

            //Set processed mesh part
            System.Tuple<string, uint, ProcessedMeshPart> updateObject = new System.Tuple<string, uint, ProcessedMeshPart>(processingMeshPart.meshId, processingMeshPart.id, processedMeshPart);
            // Queued before the key leaves the in-progress list, so a newer copy of this part is
            // not converted until this one is handed over.
            _concurrentUpdateQueue.Enqueue(updateObject);

            //Clear processing mesh part
            lock (_processingLock)
            {
                _processingMeshParts.Remove(queueValue);
            }
        }
    }
}
