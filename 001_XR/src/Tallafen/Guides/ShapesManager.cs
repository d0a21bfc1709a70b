/*
 * Builds the shape library from the serialized Shape array, spawns GuideShape instances under a
 * container, and fades shape, line and area materials in on each step load. At Start it fills the
 * dictionary keyed by name, registers with StepTracker and subscribes to the guide-read event.
 * That event starts a coroutine that sets thumbnails on the guide's shape data, then loads every
 * saved instance one at a time and sets StartingShapesLoaded when it is done. As an IStepMonitor,
 * it starts the fade when a step loads; when a step unloads, it stops the fade and zeroes shape
 * transparency and area alpha.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Tallafen.Guides.AutoPlayback;
using UnityEngine;
using XR.ProductionLayout;

namespace Tallafen.Guides
{
    public class ShapesManager : MonoBehaviour, IStepMonitor
    {
        [SerializeField] private GuidesManager _guidesManager;
        [SerializeField] private GuideModelsManager _modelsManager;
        [SerializeField] private GameObject _shapeContainer;
        [Header("Shape Library"), Tooltip("Add prefabs to the Shape Library to make them available as shapes.")]
        [SerializeField] private Shape[] _shapes;
        /// <summary>
        /// Keyed by Shape.Name and filled once in Start.
        /// </summary>
        private Dictionary<string, Shape> _shapeLibrary = new Dictionary<string, Shape>();
        [Header("Materials")]
        [SerializeField] private List<Material> _shapeMaterials;
        [SerializeField] private List<Material> _areaMaterials;
        [SerializeField] private List<Material> _lineMaterials;

        public Action<bool> OnFadeCoroutineChange;

        private ProductionLayoutManager _productionLayoutManager;
        private Coroutine _materialFadeRoutine;
        /// <summary>
        /// ManageShapeLoad clears this before each instance load, both load methods set it again,
        /// and the coroutine waits on it.
        /// </summary>
        private bool _shapeLoaded = true;
        private bool _startingShapesLoaded = false;
        private bool _fadeCoroutineRunning = false;

        /// <summary>
        /// Read through _guidesManager on every access.
        /// </summary>
        private GuideDataManager _dataManager => _guidesManager.DataManager;

        public static ShapesManager Instance { get; private set; }
        
        public Dictionary<string, Shape> ShapeLibrary { get { return _shapeLibrary;} }
        public ReadOnlyCollection<Material> ShapeMaterials { get { return _shapeMaterials.AsReadOnly(); } }
        public ReadOnlyCollection<Material> AreaMaterials { get { return _areaMaterials.AsReadOnly(); } }
        public bool StartingShapesLoaded { get { return _startingShapesLoaded; } }

        public float FadeProgress { get; private set; }

        public GuideShape LoadNewShape(Shape shapeToLoad)
        {
            var shape = Instantiate(shapeToLoad.Prefab, _shapeContainer.transform).GetComponent<GuideShape>();
            // New shapes are initialised from the Shape definition, while LoadShapeFromData
            // initialises from saved data by instance index.
            shape.InitialiseAsNew(shapeToLoad.Name, shapeToLoad);
            GuideModelsManager.Instance.AddToLoadedObjects(shape.GetComponent<GuideShape>());
            _shapeLoaded = true;
            return shape;
        }

        public GuideShape LoadShapeFromData(Shape shapeToLoad, int instanceIndex)
        {
            var shape = Instantiate(shapeToLoad.Prefab, _shapeContainer.transform).GetComponent<GuideShape>();
            shape.InitialiseFromData(shapeToLoad.Name, instanceIndex);
            GuideModelsManager.Instance.AddToLoadedObjects(shape.GetComponent<GuideShape>());
            _shapeLoaded = true;
            return shape;
        }

        public void AddShapeToData(GuideShape shapeObject, Shape shapeClass)
        {
            _dataManager.CreateNewShapeData(shapeObject, shapeClass);
        }

        public void UnloadAllShapes()
        {
            // Destroy takes effect at the end of the frame, so the children stay under the
            // container until then.
            foreach (Transform child in _shapeContainer.transform)
            {
                Destroy(child.gameObject);
            }
        }

        public void AddMaterialToList(Material mat)
        {
            // Adds to the shared list, so the material joins the area-alpha fade and the reset on
            // unload.
            _areaMaterials.Add(mat);
        }

        private void LoadStartingShapes()
        {
            // The flag is cleared before it is checked, so the coroutine starts every time a guide
            // is read.
            _startingShapesLoaded = false;
            if (!_startingShapesLoaded)
            {
                StartCoroutine(ManageShapeLoad());
            }
        }
        
        private IEnumerator ManageShapeLoad()
        {
            for (int j = 0; j < _dataManager.Shapes.Count; j++)
            {
                string shapeName = _dataManager.Shapes[j].Name;
                // Shapes whose name is not in the library get no thumbnail, and the second loop
                // loads none of their instances.
                if (ShapeLibrary.ContainsKey(shapeName))
                {
                    _dataManager.Shapes[j].SetThumbnail(ShapeLibrary[shapeName].Sprite);
                }
            }
            
            for (int i = 0; i < _dataManager.Shapes.Count; i++)
            {
                if (_dataManager.Shapes[i].ShapeInstances != null && _dataManager.Shapes[i].ShapeInstances.Count > 0)
                {
                    // n is the instance index within that shape's data; a shape with three saved
                    // instances loads indexes 0, 1 and 2 in turn.
                    for (int n = 0; n < _dataManager.Shapes[i].ShapeInstances.Count; n++)
                    {
                        if (ShapeLibrary.ContainsKey(_dataManager.Shapes[i].Name))
                        {
                            _shapeLoaded = false;
                            LoadShapeFromData(_shapeLibrary[_dataManager.Shapes[i].Name], n);
                            yield return new WaitUntil(() => (_shapeLoaded == true));
                        }  
                    }
                }
            }
            _startingShapesLoaded = true;
        }

        private IEnumerator FadeMaterialsIn()
        {
            OnFadeCoroutineChange?.Invoke(true);
            _fadeCoroutineRunning = true;
            float elapsedTime = 0;
            // Time advances at 1.5 times real time, so reaching maxTime of 2 takes about 1.33
            // seconds.
            float maxTime = 2f;

            do
            {
                elapsedTime += Time.deltaTime * 1.5f;
                // Lerp clamps its factor to 0..1, so the progress is the curve's value held within
                // that range.
                FadeProgress = Mathf.Lerp(0, 1, AnimationCurves.Instance.Exp.Evaluate(elapsedTime / maxTime));

                // Shape materials take the full progress, lines half and areas a third; at a
                // progress of 0.6 these are 0.6, 0.3 and 0.2.
                foreach (var m in _shapeMaterials)
                {
                    m.SetFloat("_Transparency", FadeProgress);
                }
                foreach (var l in _lineMaterials)
                {
                    l.SetFloat("_Transparency", FadeProgress / 2);
                }
                foreach (var a in _areaMaterials)
                {
                    a.SetFloat("_Alpha", FadeProgress / 3);
                }
                // One update per frame, and the do-while means at least one frame runs.
                yield return null;

            } while (elapsedTime < maxTime);

            // Snaps to the final values, because the last frame's curve value need not be exactly
            // 1.
            FadeProgress = 1;
            foreach (var m in _shapeMaterials)
            {
                m.SetFloat("_Transparency", FadeProgress);
            }
            foreach (var l in _lineMaterials)
            {
                l.SetFloat("_Transparency", FadeProgress / 2);
            }
            foreach (var a in _areaMaterials)
            {
                a.SetFloat("_Alpha", FadeProgress / 3);
            }
            _fadeCoroutineRunning = false;
            OnFadeCoroutineChange?.Invoke(false);
        }

        private void WriteDictionary()
        {
            foreach (Shape shape in _shapes)
            {
                // Dictionary.Add throws on a repeated key, so each Shape needs a distinct Name.
                _shapeLibrary.Add(shape.Name, shape);
            }
        }
        
        private void Awake()
        {
            // Only the first instance becomes Instance; later ones don't replace it.
            if (Instance == null)
            {
                Instance = this;
            }
            _productionLayoutManager = ProductionLayoutManager.Instance;
        }

        private void Start()
        {
            WriteDictionary();
            // StepTracker.Instance must already exist when Start runs.
            StepTracker.Instance.StartMonitoring(this);
            _guidesManager.OnGuideReadSuccessful += LoadStartingShapes;
        }

        private void OnDestroy()
        {
            StepTracker.Instance.StopMonitoring(this);
            _guidesManager.OnGuideReadSuccessful -= LoadStartingShapes;
        }

        public void LoadAStep(Guid stepId)
        {
            // The routine is kept so that UnloadAStep can stop it partway through the fade.
            _materialFadeRoutine = StartCoroutine(FadeMaterialsIn());
        }

        public void UnloadAStep(Guid stepId)
        {
            // Stopped only while it is running; shape and area materials then drop to zero, so the
            // next fade starts from invisible.
            if(_fadeCoroutineRunning)
                StopCoroutine(_materialFadeRoutine);
            
            foreach (var m in _shapeMaterials)
            {
                m.SetFloat("_Transparency", 0);
            }

            foreach (var a in _areaMaterials)
            {
                a.SetFloat("_Alpha", 0);
            }
        }
    }
}
