using UnityEngine;
using UnityEngine.Serialization;

namespace XR.General
{
    // Ensures that each material instance is only made once and works with the underlying shader assets
    //The notes of use for this script are that if you have a new type of object to be duplicated in some way or setup with a special shader,
    //This is the area that will allow you to override it with another material; I would still consider how to designp the shader (check to see if it  has all the needed properties)
    //and then I would also consider how well it fits into the global context, I can see this cleanly breaking down with variations in shaders.
    //These materials are also meant to be reusable across mesh renderers. 
    public abstract class BaseGlobalMaterialsManager : MonoBehaviour
    {
        /// <summary>
        /// The cast in Awake throws if this component is not a GlobalMaterialsManager.
        /// </summary>
        public static GlobalMaterialsManager Instance { get; private set; }

        [SerializeField] private Material _ghostCloneMaterial;

        [Header("Guides Materials")]
        [FormerlySerializedAs("GhostTrailMat")]
        [SerializeField] private Material _ghostTrailMat;
        [FormerlySerializedAs("GhostTrailMat2")]
        [SerializeField] private Material _ghostTrailMat2;

        /// <summary>
        /// One copy made in Awake and shared by every renderer that uses GhostCloneMat, so changing
        /// its properties never touches the asset.
        /// </summary>
        private Material _ghostCloneMaterialInstance;

        public Material GhostCloneMat => _ghostCloneMaterialInstance;
        /// <summary>
        /// The trail materials are the assets themselves; changes to them affect every user and the
        /// asset.
        /// </summary>
        public Material GhostTrailMat => _ghostTrailMat;
        public Material GhostTrailMat2 => _ghostTrailMat2;

        private void Awake()
        {
            Instance = (GlobalMaterialsManager)this;

            _ghostCloneMaterialInstance = new Material(_ghostCloneMaterial);
            // The suffix tells the runtime copy apart from the asset.
            _ghostCloneMaterialInstance.name += "-Instance";
        }

        private void OnDestroy()
        {
            if (Instance == (GlobalMaterialsManager)this)
            {
                Instance = null;
            }
        }
    }
}
