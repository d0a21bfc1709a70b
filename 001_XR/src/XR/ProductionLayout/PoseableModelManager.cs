/*
 * Serves CADFile descriptions built from poseable model definitions set in the inspector, each
 * marked as a posed model with its name, prefab and thumbnail. GetPoseableModels converts every
 * definition, and GetPoseableModelByName converts the first one whose name is exactly equal; both
 * build new CADFile objects on each call. Each Awake overwrites Instance.
 */
using UnityEngine;
using XR.External;

namespace XR.ProductionLayout
{
    public class PoseableModelManager : MonoBehaviour
    {
        [Header("Posed Models (All Baked Into App)")]
        [SerializeField]
        private PoseableModelDefinition[] _poseableModelDefinitions;

        public static PoseableModelManager Instance { get; private set; }

        public CADFile[] GetPoseableModels()
        {
            // An empty definitions array yields null rather than an empty array.
            if(_poseableModelDefinitions.Length > 0)
            {
                CADFile[] cadFiles = new CADFile[_poseableModelDefinitions.Length];
                for(int i = 0; i < _poseableModelDefinitions.Length; i++)
                {
                    cadFiles[i] = GetPoseableCADFileFromDefinition(_poseableModelDefinitions[i]);
                }

                return cadFiles;
            }
            
            return null;
        }
        
        public CADFile GetPoseableModelByName(string name)
        {
            for(int i = 0; i < _poseableModelDefinitions.Length; i++)
            {
                if(_poseableModelDefinitions[i].Name == name)
                {
                    return GetPoseableCADFileFromDefinition(_poseableModelDefinitions[i]);
                }
            }
            
            // Unknown names return null.
            return null;
        }

        private CADFile GetPoseableCADFileFromDefinition(PoseableModelDefinition definition)
        {
            return new CADFile()
            {
                Name = definition.Name,
                IsPosedModel = true,
                PosedModelObject = definition.PosedModelPrefab,
                ImageSprite = definition.Thumbnail,
            };
        }
        
        private void Awake()
        {
            Instance = this;
        }
    }
}
