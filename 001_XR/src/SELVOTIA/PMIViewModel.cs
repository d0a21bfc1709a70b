/*
 * Turns deserialized PMI definitions into scene objects and a PMIElement hierarchy. ShowPMIView
 * stores the definitions, makes the first current and starts one generation coroutine per
 * definition. Each instantiates a root object under the model, builds one line-and-triangle mesh
 * object per dimension in time slices, groups dimensions by Type under new nodes, recurses through
 * nested parts and links views to the dimensions they list by id. Dimension objects start inactive
 * and are switched on later by PMIElement visibility calls.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;
using XR.External;
using XR.General;
using XR.Utility;

using System.Diagnostics;

namespace SELVOTIA
{
    public class PMIViewModel : MonoBehaviour
    {
        #region Variables
        public PMIDefinition CurrentPMIDefinition { get { return _pmiDef; } }
        public List<PMIDefinition> AllPMIDefinitions { get { return _pmiDefinitions; } }
        
        private List<PMIDefinition> _pmiDefinitions = new List<PMIDefinition>();

        [SerializeField] private GameObject _pmiDefinition = null;
        [SerializeField] private GameObject _pmiDimension = null;

        [SerializeField] private Material _fsolMaterial = null;

        private PMIDefinition _pmiDef = null;
        private Transform _modelRoot = null;

        public System.Action PMIViewModelLoaded;
        public System.Action<PMIDefinition> CurrentPMIDefinitionChanged;
        #endregion

        public void ShowPMIView(List<PMIDefinition> pmiDefinitions, Transform modelRoot = null)
        {
            _pmiDefinitions = pmiDefinitions;
            _modelRoot = modelRoot;
            // Needs a non-empty list, because the first definition becomes current.
            _pmiDef = pmiDefinitions[0];


            CreatePMIDefinitionStructure();

            // Raised as soon as the generation coroutines are started, not when they finish;
            // DefinitionProcessed tells when a definition is complete.
            PMIViewModelLoaded?.Invoke();
        }

        /// <summary>
        /// Only swaps the current definition and notifies listeners; nothing is rebuilt.
        /// </summary>
        public void SelectedPMIDefinitionChanged(PMIDefinition newPMIDefinition)
        {
            _pmiDef = newPMIDefinition;
            CurrentPMIDefinitionChanged?.Invoke(_pmiDef);
        }

        private void SanitizePMIDefinition(PMIDefinition pmiDefinition)
        {
            // Definitions already flagged as sanitized are skipped, and the result of
            // SanitizeElement is not used.
            if (!pmiDefinition.DefinitionSanitized)
            {
                pmiDefinition.SanitizeElement();
            }
        }

        #region Creation
        private void CreatePMIDefinitionStructure()
        {
            foreach (PMIDefinition pmiDefinition in _pmiDefinitions)
            {
                // Every definition gets its own coroutine, so all of them are generated
                // interleaved frame by frame.
                pmiDefinition.InitialiseRoot();
                StartCoroutine(GeneratePMIDefinition(pmiDefinition));
            }
        }

        private IEnumerator GeneratePMIDefinition(PMIDefinition definition)
        {
            // Starts at 1 for the views structural row, then adds one per view and one per
            // dimension each view lists. Example: two views listing 3 and 4 dimensions give 1 + 2
            // + 3 + 4 = 10.
            int pmiViewsElementCount = 1; //For the PMIview structural element

            GameObject definitionGO = Instantiate(_pmiDefinition, _modelRoot);

            SanitizePMIDefinition(definition);

            Transform definitionTransform = definitionGO.transform;
            definitionTransform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            // Combines the model's scale with the definition's RootScale; dimensions directly
            // under it use a scale of 1, so their own local scale stays 1.
            definitionTransform.localScale = Vector3.one * _modelRoot.GetModelScale() * definition.RootScale;

            CoroutineWithData cd = new CoroutineWithData(this, GeneratePMIDimensionsCoroutine(definition.Dimensions, definitionTransform, 1));

            yield return cd.coroutine;

            Dictionary<int, PMIDimension> pmiDimensionDictionary = new Dictionary<int, PMIDimension>();
            // CoroutineWithData keeps the last value yielded, which is the id-to-dimension
            // dictionary, so the cast holds once the wait above has ended.
            pmiDimensionDictionary = (Dictionary<int, PMIDimension>)cd.result;

            Dictionary<string, PMIElement> tempPMIGroupings = new Dictionary<string, PMIElement>();
            List<PMIElement> pmiSymbolGroupings = new List<PMIElement>();
            // Creates one grouping node per distinct Type, links it both ways to the definition
            // and hangs each dimension under its group. Example: dimensions of types A, B, A give
            // two groups, A with two children and B with one.
            foreach (KeyValuePair<int, PMIDimension> kvp in pmiDimensionDictionary)
            {
                string pmiType = kvp.Value.Type;
                if (!tempPMIGroupings.ContainsKey(pmiType))
                {
                    PMIElement newParentElement = new PMIElement();
                    newParentElement.SetPMIElementValues(pmiType);
                    newParentElement.SetParentElement(definition);
                    definition.AddChildElement(newParentElement);
                    tempPMIGroupings.Add(pmiType, newParentElement);
                    pmiSymbolGroupings.Add(newParentElement);
                }
                tempPMIGroupings[pmiType].AddChildElement(kvp.Value);
                kvp.Value.SetParentElement(tempPMIGroupings[pmiType]);
            }
            definition.PMISymbolGroupings = pmiSymbolGroupings;

            // Each part is awaited before the next starts, and each waits for its own subparts, so
            // the tree completes in depth-first order.
            for (int i = 0; i < definition.Parts.Count; ++i)
            {
                yield return StartCoroutine(GeneratePMIPart(definition.Parts[i], definitionTransform, definition));
            }

            definition.CalculatePMIElementCounts();
            pmiViewsElementCount += definition.Views.Count;
            for (int i = 0; i < definition.Views.Count; ++i)
            {
                yield return StartCoroutine(GeneratePMIView3D(definition.Views[i], definition, pmiDimensionDictionary));
                pmiViewsElementCount += definition.Views[i].ChildElements.Count;
            }

            // Done last so the definition gets its name and root object after its children are
            // linked; this resets it to disabled and Off but keeps the links.
            definition.SetPMIElementValues(definition.Tag, definitionGO);
            definition.TotalPMIViewsElementCount = pmiViewsElementCount;
            definition.SetPMIElementDepth(0);
            // Set only after every part and view has been linked.
            definition.DefinitionProcessed = true;
            yield return null;
        }

        private IEnumerator GeneratePMIPart(PMIPart pmiPart, Transform definitionTransform, PMIElement parentElement)
        {
            // Part dimensions sit under the shared definition root and are scaled by 1 /
            // pmiPart.Scale; this part's views see only its own dimensions.
            CoroutineWithData cd = new CoroutineWithData(this, GeneratePMIDimensionsCoroutine(pmiPart.Dimensions, definitionTransform, pmiPart.Scale));

            yield return cd.coroutine;

            Dictionary<int, PMIDimension> pmiDimensionDictionary = (Dictionary<int, PMIDimension>)cd.result;

            Dictionary<string, PMIElement> tempPMIGroupings = new Dictionary<string, PMIElement>();
            List<PMIElement> pmiSymbolGroupings = new List<PMIElement>();
            foreach (KeyValuePair<int, PMIDimension> kvp in pmiDimensionDictionary)
            {
                string pmiType = kvp.Value.Type;
                if (!tempPMIGroupings.ContainsKey(pmiType))
                {
                    PMIElement newParentElement = new PMIElement();
                    newParentElement.SetPMIElementValues(pmiType);
                    newParentElement.SetParentElement(pmiPart);
                    pmiPart.AddChildElement(newParentElement);
                    tempPMIGroupings.Add(pmiType, newParentElement);
                    pmiSymbolGroupings.Add(newParentElement);
                }
                tempPMIGroupings[pmiType].AddChildElement(kvp.Value);
                kvp.Value.SetParentElement(tempPMIGroupings[pmiType]);
            }
            pmiPart.PMISymbolGroupings = pmiSymbolGroupings;
        

                for (int i = 0; i < pmiPart.Parts.Count; ++i)
            {
                yield return StartCoroutine(GeneratePMIPart(pmiPart.Parts[i], definitionTransform, pmiPart));
            }

            for (int i = 0; i < pmiPart.Views.Count; ++i)
            {
                yield return StartCoroutine(GeneratePMIView3D(pmiPart.Views[i], pmiPart, pmiDimensionDictionary));
            }

            // A part is attached to its parent only after its subparts and views are built, so a
            // child list holds grouping nodes first, then parts as they finish, then views. Parts
            // get no GameObject of their own.
            pmiPart.SetPMIElementValues(pmiPart.Tag);
            pmiPart.SetParentElement(parentElement);

            parentElement.AddChildElement(pmiPart);

            yield return null;
        }

        private IEnumerator GeneratePMIView3D(PMIView pmiView, PMIElement parentElement, Dictionary<int, PMIDimension> pmiDimensionDictionary)
        {
            List<PMIElement> childElements = new List<PMIElement>();
            for (int i = 0; i < pmiView.ViewDimensions.Count; ++i)
            {
                // Ids absent from this dictionary are skipped without notice; a found dimension
                // gains the view as one more parent.
                if (pmiDimensionDictionary.ContainsKey(pmiView.ViewDimensions[i].id))
                {
                    pmiDimensionDictionary[pmiView.ViewDimensions[i].id].SetParentElement(pmiView);
                    childElements.Add(pmiDimensionDictionary[pmiView.ViewDimensions[i].id]);
                }
            }
            // Passes a fresh non-null list, so the view's children become exactly the matched
            // dimensions and the caller can read their Count.
            pmiView.SetPMIElementValues(pmiView.ViewName, null, childElements, parentElement);
            parentElement.AddChildElement(pmiView);
            yield return null;
        }


        private IEnumerator GeneratePMIDimensionsCoroutine(List<PMIDimension> pmiDimensionList, Transform definitionTransform, float scale = 1f)
        {
            // Whenever more than 11 ms have passed since the last restart, the coroutine yields
            // one frame and restarts the timer, spreading the work over frames.
            int thresholdMS = 11;
            //Constants used bit shifting
            int fsolColourMask = 255;

            Stopwatch timer = new Stopwatch();
            timer.Start();

            Dictionary<string, List<PMIDimension>> pmiDimensionGroupings = new Dictionary<string, List<PMIDimension>>();
            Dictionary<int, PMIDimension> pmiDimensions = new Dictionary<int, PMIDimension>();

            List<GameObject> dimensions = new List<GameObject>();

            //Create dimension objects into a list
            for (int i = 0; i < pmiDimensionList.Count; ++i)
            {
                // All objects are instantiated first, then filled in a second pass matched by
                // index.
                dimensions.Add(Instantiate(_pmiDimension, definitionTransform));
                if (timer.ElapsedMilliseconds > thresholdMS)
                {
                    yield return null;
                    timer.Restart();
                }
            }

            //Set each dimension object to required values
            for (int i = 0; i < pmiDimensionList.Count; ++i)
            {
                if (timer.ElapsedMilliseconds > thresholdMS)
                {
                    yield return null;
                    timer.Restart();
                }

                PMIDimension pmiDimension = pmiDimensionList[i];
                GameObject dimension = dimensions[i];

                string pmiDimensionType = pmiDimension.Type;

                if (!pmiDimensionGroupings.ContainsKey(pmiDimensionType))
                {
                    pmiDimensionGroupings.Add(pmiDimensionType, new List<PMIDimension>());
                }

                pmiDimensionGroupings[pmiDimensionType].Add(pmiDimension);

                Transform dimensionT = dimension.transform;
                dimensionT.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
                // Undoes the part scale, e.g. a scale of 2 gives a local scale of 0.5.
                dimensionT.localScale = Vector3.one / scale;

                MeshRenderer meshRenderer = dimension.GetComponent<MeshRenderer>();
                // Each dimension gets a new mesh, so filling one leaves the others untouched.
                dimension.GetComponent<MeshFilter>().sharedMesh = new Mesh();
                Mesh dimensionMesh = dimension.GetComponent<MeshFilter>().sharedMesh;

                List<Vector3> vertices = new List<Vector3>(); //We must store the vertices here, because they're stored in a relative fashion, but to become applicable to a mesh, need to be absolute.
                List<Vector3> normals = new List<Vector3>();
                List<Color> colours = new List<Color>();
                List<List<int>> indices = new List<List<int>>();
                int indicesIndex = 0;

                //We use (0, 1, 0) for normals to light the object at the top.
                Vector3 upVector = Vector3.up;

                List<int> dimensionIndices = new List<int>();

                //Populate stuff into the mesh!
                int index = 0;
                // Submesh 0 holds the dimension lines: two vertices, two up normals and two
                // colours per line, with indices 0, 1, 2 and onward in vertex order; colour
                // channels from 0 to 255 are divided by 255.
                for (int j = 0; j < pmiDimension.DimensionLines.Count; ++j)
                {
                    Vector3 startPos = new Vector3(pmiDimension.DimensionLines[j].StartPos[0], pmiDimension.DimensionLines[j].StartPos[1], pmiDimension.DimensionLines[j].StartPos[2]);
                    Vector3 endPos = new Vector3(pmiDimension.DimensionLines[j].EndPos[0], pmiDimension.DimensionLines[j].EndPos[1], pmiDimension.DimensionLines[j].EndPos[2]);
                    Color colour = new Color((float)pmiDimension.DimensionLines[j].ColR / 255, (float)pmiDimension.DimensionLines[j].ColG / 255, (float)pmiDimension.DimensionLines[j].ColB / 255);

                    vertices.Add(startPos);
                    vertices.Add(endPos);
                    normals.Add(upVector);
                    normals.Add(upVector);
                    colours.Add(colour);
                    colours.Add(colour);

                    dimensionIndices.Add(index++);
                    dimensionIndices.Add(index++);

                    if (timer.ElapsedMilliseconds > thresholdMS)
                    {
                        yield return null;
                        timer.Restart();
                    }
                }
                indices.Add(dimensionIndices);

                if (timer.ElapsedMilliseconds > thresholdMS)
                {
                    yield return null;
                    timer.Restart();
                }

                if (pmiDimension.Fsols != null && pmiDimension.Fsols.Count > 0)
                {
                    //We make the assumption that all verts are in order here - but for 1... that's a fair assumption!
                    for (index = 0; index < pmiDimension.Fsols.Count; ++index)
                    {
                        // Face indices are offset by vertices.Count - 1. Example: 3 lines give 6
                        // vertices, so the offset is 5 and a face index of 1 maps to vertex 6, the
                        // first one this fsol adds.
                        int vertexOffset = vertices.Count - 1;
                        List<int> fsolIndices = new List<int>();

                        indicesIndex++;

                        PMIFsol fsol = pmiDimension.Fsols[index];
                        // The packed colour holds blue in the low byte, then green, then red.
                        // Example: 16744448 (0xFF8000) gives r 255, g 128, b 0.
                        int rgb = fsol.Colour;
                        int b = (rgb & fsolColourMask);
                        rgb = rgb >> 8;
                        int g = (rgb & fsolColourMask);
                        rgb = rgb >> 8;
                        int r = (rgb & fsolColourMask);

                        Color fsolColour = new Color(r / 255f, g / 255f, b / 255f);

                        List<PMIFsolVertices> fsolVertices = fsol.Vertices;
                        List<PMIFsolNormals> fsolNormals = fsol.Normals;
                        List<PMIFsolFaces> fsolFaces = fsol.Faces;

                        for (int j = 0; j < fsolVertices.Count; ++j)
                        {
                            vertices.Add(new Vector3(fsolVertices[j].X, fsolVertices[j].Y, fsolVertices[j].Z));
                            colours.Add(fsolColour);
                        }

                        for (int j = 0; j < fsolNormals.Count; ++j)
                        {
                            normals.Add(new Vector3(fsolNormals[j].X, fsolNormals[j].Y, fsolNormals[j].Z));
                        }

                        for (int j = 0; j < fsolFaces.Count; ++j)
                        {
                            int p1 = fsolFaces[j].P1 + vertexOffset;
                            int p2 = fsolFaces[j].P2 + vertexOffset;
                            int p3 = fsolFaces[j].P3 + vertexOffset;

                            fsolIndices.Add(p1);
                            fsolIndices.Add(p2);
                            fsolIndices.Add(p3);
                        }
                        indices.Add(fsolIndices);

                        if (timer.ElapsedMilliseconds > thresholdMS)
                        {
                            yield return null;
                            timer.Restart();
                        }
                    }
                }

                // One submesh per index list: the lines first, then one triangle list per fsol.
                dimensionMesh.subMeshCount = indices.Count;
                // With fsols present, the renderer's existing materials fill the first slots and
                // each remaining slot gets its own new instance of _fsolMaterial.
                if (indices.Count > 1)
                {
                    Material[] mats = new Material[indices.Count];
                    Material[] defaultMats = meshRenderer.sharedMaterials;
                    int j = 0;
                    for (j = 0; j < defaultMats.Length; ++j)
                    {
                        mats[j] = defaultMats[j];
                    }
                    for (; j < indices.Count; ++j)
                    {
                        mats[j] = Instantiate(_fsolMaterial);
                    }
                    meshRenderer.sharedMaterials = mats;
                }

                dimensionMesh.SetVertices(vertices);
                dimensionMesh.SetNormals(normals);
                dimensionMesh.SetColors(colours);

                for (int j = 0; j < indices.Count; ++j)
                {
                    // Index list 0 is drawn as lines, every later one as triangles.
                    dimensionMesh.SetIndices(indices[j].ToArray(), j == 0 ? MeshTopology.Lines : MeshTopology.Triangles, j);
                }

                pmiDimensionList[i].SetPMIElementValues(pmiDimension.Tag, dimension);
                // Keyed by dimension ID; a second dimension with the same ID makes Add throw.
                pmiDimensions.Add(pmiDimension.ID, pmiDimensionList[i]);
                // Stays hidden until a PMIElement visibility call activates it.
                dimension.SetActive(false);
            }

            // The final yield is the dictionary, which CoroutineWithData keeps as its result.
            yield return pmiDimensions;
        }
        
        #endregion


    }
}
