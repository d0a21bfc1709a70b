/*
 * One display slot on the custom material page: a mesh that previews a material, an options object
 * and an optional select button. CustomMaterialsBehaviour links itself in and assigns the
 * previewed material; pressing options asks it to open its options panel at this slot's spawn
 * point.
 */
using TMPro;
using UnityEngine;

namespace XR.SwapMaterial
{
    public class CustomMaterialEntryButton : MonoBehaviour
    {
        [SerializeField]
        private MeshRenderer _meshRenderer;
        [SerializeField]
        private GameObject _additionalOptions;

        [SerializeField]
        private Transform _menuSpawnPosition;
        [SerializeField]
        private GameObject _selectMaterialButton;

        private CustomMaterialsBehaviour _customMaterialsBehaviour;

        public MeshRenderer MeshRenderer
        {
            get { return _meshRenderer; }
        }

        public GameObject AdditionalOptions
        {
            get { return _additionalOptions; }
        }

        public void LinkCustomMaterialsManager(CustomMaterialsBehaviour customMat)
        {
            _customMaterialsBehaviour = customMat;
        }

        public void OnOptionsButtonPressed()
        {
            // Requires LinkCustomMaterialsManager to have run first; CustomMaterialsBehaviour does
            // that in Awake for every slot it lists.
            _customMaterialsBehaviour.OpenCustomOptionsPanel(_meshRenderer.sharedMaterial, _menuSpawnPosition);
        }

        public void SetVisualsActive(bool active)
        {
            // The select button is optional, so it is null-checked; the mesh and options object
            // must be assigned.
            if(_selectMaterialButton != null)
            {
                _selectMaterialButton.SetActive(active);
            }
            _meshRenderer.gameObject.SetActive(active);
            _additionalOptions.SetActive(active);
        }


    }
}
