/*
 * Abstract scene-wide toolbox that owns the tool components and activator prefabs, tracks the
 * single equipped tool and raises EquipStateChanged when that changes. When the guides manager
 * reports a successful guide read, it creates one activator under the activator container for each
 * tool instance in the guide data. Each created activator is also registered with
 * GuideModelsManager. Subclasses supply Instance, ToolSlot and the equip and use logic, and
 * OnDestroy removes the subscriptions that Start makes.
 */
using System;
using UnityEngine;
namespace Tallafen.Guides {
    public abstract class Toolbox : MonoBehaviour {
        /// <summary>
        /// ToolboxVR assigns this in Awake, and Tool.Start reads it.
        /// </summary>
        public static Toolbox Instance { get; protected set; }
        /// <summary>
        /// Null when no tool is equipped; ToolEquipped is derived from it.
        /// </summary>
        public Tool EquippedTool { get; protected set; }
        public bool ToolEquipped {
            get { return EquippedTool != null; }
        }
        /// <summary>
        /// Parent transform for the equipped tool's model; the subclass creates it.
        /// </summary>
        public Transform ToolSlot { get; protected set; }
        [Header("Activator Container")]
        [SerializeField] private Transform _activatorContainer;
        [Header("Tools")]
        [SerializeField] protected FlatScrewdriver _flatScrewdriver;
        [SerializeField] protected CombiWrench _combiWrench;
        [SerializeField] protected PhillipsScrewdriver _phillipsScrewdriver;
        [SerializeField] protected Cloth _cloth;
        [SerializeField] protected Pliers _pliers;
        [SerializeField] protected PistolGun _pistolGun;
        [SerializeField] protected AdjustableWrench _adjustableWrench;
        [Header("Activator Prefabs")]
        [SerializeField] private GameObject _flatScrewdriverClockwise;
        [SerializeField] private GameObject _flatScrewdriverAnticlockwise;
        [SerializeField] private GameObject _phillipsScrewdriverClockwise;
        [SerializeField] private GameObject _phillipsScrewdriverAnticlockwise;
        [SerializeField] private GameObject _combiWrenchObject;
        [SerializeField] private GameObject _clothObject;
        [SerializeField] private GameObject _pliersActivator;
        [SerializeField] private GameObject _pistolGunActivator;
        [SerializeField] private GameObject _adjustableWrenchActivator;
        [Header("Sprites")]
        [SerializeField] private Sprite _flatScrewdriverClockwiseSprite;
        [SerializeField] private Sprite _flatScrewdriverAnticlockwiseSprite;
        [SerializeField] private Sprite _phillipsScrewdriverClockwiseSprite;
        [SerializeField] private Sprite _phillipsScrewdriverAnticlockwiseSprite;
        [Header("Materials")]
        [SerializeField] private Material _toolActivatorMat;
        [SerializeField] private Material _linkedToolActivatorMat;
        public Material ToolActivatorMat { get { return _toolActivatorMat; } }
        public Material LinkedToolActivatorMat { get { return _linkedToolActivatorMat; } }
        /// <summary>
        /// Raised after every equip and every removal, including RemoveEquippedTool calls made when
        /// nothing was equipped.
        /// </summary>
        public Action EquipStateChanged;
        private GuidesManager _guidesManager;
        public abstract void EquipTool(GuidesTool tool);
        public abstract void UseTool(GuidesTool tool, ToolActivator activator);
        public abstract void UseToolForAutoPlayback(ToolActivator activator);
        /// <summary>
        /// Unequips the tool first so that its model is hidden and the controller visuals are
        /// restored, then clears the reference and notifies listeners.
        /// </summary>
        public void RemoveEquippedTool() {
            if (EquippedTool != null) EquippedTool.SetEquippedState(false);
            EquippedTool = null;
            EquipStateChanged?.Invoke();
        }
        /// <summary>
        /// Both factory methods instantiate the prefab under _activatorContainer, which is where
        /// UnloadTools removes them. They differ only in that this one initialises a new activator,
        /// while the other initialises from stored data with an instance index.
        /// </summary>
        public ToolActivator CreateNewToolActivator(ActivatorType type) {
            var activatorObj = GameObject.Instantiate(GetToolActivatorPrefab(type), _activatorContainer);
            var activator = activatorObj.GetComponent<ToolActivator>();
            activator.InitialiseAsNew(type);
            GuideModelsManager.Instance.AddToLoadedObjects(activator);
            return activator;
        }
        public ToolActivator CreateToolActivatorFromData(ActivatorType type, int instanceIndex) {
            var activatorObj = GameObject.Instantiate(GetToolActivatorPrefab(type), _activatorContainer);
            var activator = activatorObj.GetComponent<ToolActivator>();
            activator.InitialiseFromData(type, instanceIndex);
            GuideModelsManager.Instance.AddToLoadedObjects(activator);
            return activator;
        }
        /// <summary>
        /// Returns null for any type not listed.
        /// </summary>
        public GameObject GetToolActivatorPrefab(ActivatorType type) {
            switch(type) {
                case ActivatorType.FlatScrewdriverClockwise:
                    return _flatScrewdriverClockwise;
                case ActivatorType.FlatScrewdriverAntiClockwise:
                    return _flatScrewdriverAnticlockwise;
                case ActivatorType.Combiwrench:
                    return _combiWrenchObject;
                case ActivatorType.PhillipsScrewdriverClockwise:
                    return _phillipsScrewdriverClockwise;
                case ActivatorType.PhillipsScrewdriverAntiClockwise:
                    return _phillipsScrewdriverAnticlockwise;
                case ActivatorType.Cloth:
                    return _clothObject;
                case ActivatorType.Pliers:
                    return _pliersActivator;
                case ActivatorType.PistolGun:
                    return _pistolGunActivator;
                case ActivatorType.AdjustableWrench:
                    return _adjustableWrenchActivator;
            }
            return null;
        }
        /// <summary>
        /// Searches only the direct children of this transform. An equipped tool is parented to
        /// ToolSlot instead, so it is not found here: the method then logs an error and returns
        /// null.
        /// </summary>
        public Sprite ToolSprite(GuidesTool tool) {
            foreach (Transform child in transform) {
                if (child.GetComponent<Tool>() && child.GetComponent<Tool>().ToolType == tool)
                    return child.GetComponent<Tool>().ToolSprite;
            }
            Debug.LogError("No sprite found for tool: " + tool.ToString());
            return null;
        }
        /// <summary>
        /// The screwdriver types have separate clockwise and anticlockwise sprites. The other types
        /// reuse the tool's own sprite through the child search above.
        /// </summary>
        public Sprite ToolSprite(ActivatorType activator) {
            switch(activator) {
                case ActivatorType.FlatScrewdriverClockwise:
                    return _flatScrewdriverClockwiseSprite;
                case ActivatorType.FlatScrewdriverAntiClockwise:
                    return _flatScrewdriverAnticlockwiseSprite;
                case ActivatorType.PhillipsScrewdriverClockwise:
                    return _phillipsScrewdriverClockwiseSprite;
                case ActivatorType.PhillipsScrewdriverAntiClockwise:
                    return _phillipsScrewdriverAnticlockwiseSprite;
                case ActivatorType.Cloth:
                    return ToolSprite(GuidesTool.Cloth);
                case ActivatorType.Combiwrench:
                    return ToolSprite(GuidesTool.Combiwrench);
                case ActivatorType.Pliers:
                    return ToolSprite(GuidesTool.Pliers);
                case ActivatorType.AdjustableWrench:
                    return ToolSprite(GuidesTool.AdjustableWrench);
                case ActivatorType.PistolGun:
                    return ToolSprite(GuidesTool.PistolGun);
            }
            return null;
        }
        /// <summary>
        /// Destroy is deferred to the end of the frame, so destroying the container's children
        /// while iterating over them skips none.
        /// </summary>
        public void UnloadTools() {
            foreach(Transform tform in _activatorContainer) {
                Destroy(tform.gameObject);
            }
        }
        // Build ToolActivators at the start
        private void CreateStartingActivators() {
            var dataManager = _guidesManager.DataManager;
            // Each tool entry's Name must match an ActivatorType member exactly, or Enum.Parse
            // throws. One activator is created per instance: a Cloth entry with 3 instances, for
            // example, gives instance indexes 0, 1 and 2.
            for(int i = 0; i < dataManager.Tools.Count; i++) {
                for(int j = 0; j < dataManager.Tools[i].Instances.Count; j++) {
                    CreateToolActivatorFromData((ActivatorType)Enum.Parse(typeof(ActivatorType), dataManager.Tools[i].Name), j);
                }
            }
        }
        /// <summary>
        /// A successful guide read builds the starting activators, and returning to the title
        /// unequips the current tool.
        /// </summary>
        protected virtual void Start() {
            _guidesManager = GuidesManager.Instance;
            _guidesManager.OnGuideReadSuccessful += CreateStartingActivators;
            _guidesManager.OnReturnToTitle += RemoveEquippedTool;
        }
        /// <summary>
        /// Undoes both subscriptions made in Start.
        /// </summary>
        protected virtual void OnDestroy() {
            _guidesManager.OnGuideReadSuccessful -= CreateStartingActivators;
            _guidesManager.OnReturnToTitle -= RemoveEquippedTool;
        }
    }
}
