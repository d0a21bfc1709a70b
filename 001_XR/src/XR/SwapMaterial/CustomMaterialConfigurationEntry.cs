/*
 * A list entry that holds one material configuration and, when applied, resets the model's
 * materials and rebuilds each saved material from an opaque or transparent template. Each rebuilt
 * material gets the saved colour, metallic and smoothness and is handed to the swap manager for
 * every recorded location. Finally the entry reports its index back to the manager as the selected
 * configuration.
 */
using TMPro;
using UnityEngine;
using XR.Utility;

namespace XR.SwapMaterial
{
    public class CustomMaterialConfigurationEntry : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _entryName;

        [SerializeField]
        private Material _opaqueMaterial;
        [SerializeField]
        private Material _transparentMaterial;

        private MaterialConfigurationDefinition _customMaterialConfiguration;
        private SwapMaterialManager _swapMaterialManager;

        private int _configurationIndex;

        /// <summary>
        /// Must run before ApplyConfiguration, which reads all three stored fields.
        /// </summary>
        public void PopulateConfigurationEntry(MaterialConfigurationDefinition customMaterialConfiguration, SwapMaterialManager swapMaterialManager, int configurationIndex)
        {
            _customMaterialConfiguration = customMaterialConfiguration;
            _swapMaterialManager = swapMaterialManager;
            _configurationIndex = configurationIndex;

            _entryName.text = _customMaterialConfiguration.ConfigurationDefinition.ConfigurationName;

        }

        public void ApplyConfiguration()
        {
            Debug.LogError("Attempting to apply material configuration");
            // Reset runs before any change so this configuration is applied on top of the reset
            // state rather than on earlier changes.
            _swapMaterialManager.ResetAllMaterials();

            foreach (MaterialChange materialChange in _customMaterialConfiguration.ConfigurationDefinition.materialChanges)
            {
                Material mat = null;
                // Only an alpha of exactly 1 picks the opaque template; any lower alpha, e.g.
                // 0.99, uses the transparent one.
                if (materialChange.MaterialColour.a == 1)
                {
                    // A fresh copy per change, so materials from different changes never share one
                    // instance.
                    mat = new Material(_opaqueMaterial);
                }
                else
                {
                    mat = new Material(_transparentMaterial);
                }
                mat.name = materialChange.Name;

                mat.SetColor("_Color", new Color(materialChange.MaterialColour.r, materialChange.MaterialColour.g, materialChange.MaterialColour.b, materialChange.MaterialColour.a));
                mat.SetFloat("_Metallic", materialChange.Metallic);
                mat.SetFloat(mat.SmoothnessProperty(), materialChange.Smoothness);

                foreach (MaterialAppliedLocation aptLocation in materialChange.materialAppliedLocations.materialAppliedLocations)
                {
                    // Plain concatenation with no separator, e.g. InstanceName Car and PartName
                    // Wheel give CarWheel.
                    string pathId = aptLocation.InstanceName + aptLocation.PartName;

                    _swapMaterialManager.ChangeMaterial(pathId, mat);
                }
            }

            _swapMaterialManager.MaterialConfigurationSelected(_configurationIndex);
        }
    }
}
