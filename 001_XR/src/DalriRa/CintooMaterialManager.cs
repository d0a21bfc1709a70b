/*
 * Keeps Unity material copies for Cintoo scans, models and tag groups, and changes their shaders
 * and "_Alpha" values when the user changes scan or model opacity. Awake copies the assigned
 * materials into working templates. The Create methods then copy those templates once per scan
 * part, model material or tag list, keyed by ID. The Get methods return a stored copy or a shared
 * default. The opacity methods keep the current scan and model opacity, and switch every stored
 * copy between opaque and transparent shaders as that value enters or leaves 1.
 */
using System.Collections.Generic;
using Cintoo.Data;
using Cintoo.Viewer.Scene;
using UnityEngine;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;

namespace DalriRa
{
    public class CintooMaterialManager : MonoBehaviour
    {
        [Header("Original Cintoo Materials")]
        [SerializeField] private Material _cintooOriginalScanMaterial;
        [SerializeField] private Material _cintooOriginalOpaqueModelMaterial;
        [SerializeField] private Material _cintooOriginalTransparentModelMaterial;
        [Header("Cintoo Shaders")]
        [Header("Scan Shaders")]
        [SerializeField] private Shader _opaqueScanShader;
        [SerializeField] private Shader _transparentScanShader;
        [Header("Model Shaders")]
        [SerializeField] private Shader _opaqueModelShader;
        [SerializeField] private Shader _transparentModelShader;
        [Header("Tag Material")]
        [SerializeField] private Material _cintooOriginalTagMaterial;

        /// <summary>
        /// Working copies made in Awake, so shader and "_Alpha" changes touch these copies and not
        /// the assigned materials. New per-item materials are copied from them, so they start with
        /// the current opacity.
        /// </summary>
        private Material _cintooScanMaterial;
        private Material _cintooOpaqueModelMaterial;
        private Material _cintooTransparentModelMaterial;

        /// <summary>
        /// Maps a scan ID to one material per mesh part, and a model ID to one material per Cintoo
        /// material, in source order.
        /// </summary>
        private Dictionary<string, Material[]> _scanMaterials = new Dictionary<string, Material[]>();
        private Dictionary<string, Material[]> _modelMaterials = new Dictionary<string, Material[]>();
        /// <summary>
        /// Current opacity after scaling by 0.05. A value of 1 means fully opaque with opaque
        /// shaders.
        /// </summary>
        private float _scanOpacity = 1f;
        private float _modelOpacity = 1f;

        public Material ScanMaterial { get { return _cintooScanMaterial; } }

        /// <summary>
        /// Maps a tag list ID to that group's coloured material.
        /// </summary>
        public Dictionary<string, Material> _tagMaterials = new Dictionary<string, Material>();

        public void CreateScanMaterialInstances(Scan scan)
        {
            var scanID = scan.id;

            // A scan that already has materials is skipped, so repeated calls keep the existing
            // copies.
            if (_scanMaterials.ContainsKey(scanID))
            {
                return;
            }

            uint materialCount = scan.nbMeshParts;
            _scanMaterials.Add(scanID, new Material[materialCount]);

            for (int matIndex = 0; matIndex < materialCount; matIndex++)
            {
                _scanMaterials[scanID][matIndex] = Instantiate(_cintooScanMaterial);
            }
        }

        /// <summary>
        /// Returns the given scan material based on the id of the material required
        /// </summary>
        /// <param name="scanID"> Id of the scan</param>
        /// <param name="materialID"> Id of the material to return in the scan</param>
        public Material GetScanMaterial(string scanID, uint materialID)
        {
            // materialID must be below the scan's nbMeshParts, or indexing the array throws. An
            // unknown scan returns the shared scan material.
            if (_scanMaterials.ContainsKey(scanID))
            {
                return _scanMaterials[scanID][materialID];
            }

            return _cintooScanMaterial;
        }

        public void CreateModelMaterialInstances(Model model)
        {
            var modelID = model.id;
            // A model that already has materials is skipped, as with scans.
            if (_modelMaterials.ContainsKey(modelID))
            {
                return;
            }

            var materialCount = model.materials.Count;

            _modelMaterials.Add(modelID, new Material[materialCount]);

            for (int matIndex = 0; matIndex < materialCount; matIndex++)
            {
                var cintooMaterial = model.materials[matIndex];

                Material copyMaterial = null;
                Material newMaterial = null;
                var colorToUse = Color.white;
                Color specularColor = Color.black;
                float alphaValue = 1f;

                if (cintooMaterial.diffuseColor.hasValue)
                {
                    colorToUse = CintooColorToColor(cintooMaterial.diffuseColor.value);
                }

                if (cintooMaterial.specularColor.hasValue)
                {
                    specularColor = CintooColorToColor(cintooMaterial.specularColor.value);
                }

                // A non-zero transparency selects the transparent template and gives alpha 1 minus
                // the transparency; for example, 0.3 gives alpha 0.7.
                if (cintooMaterial.transparency.hasValue && cintooMaterial.transparency.value != 0)
                {
                    copyMaterial = _cintooTransparentModelMaterial;
                    alphaValue = 1f - cintooMaterial.transparency.value;
                }
                else
                {
                    copyMaterial = _cintooOpaqueModelMaterial;
                }

                // While model opacity is below 1, every new material uses the transparent
                // template, whatever the material's own transparency.
                if (_modelOpacity == 1)
                {
                    newMaterial = Instantiate(copyMaterial);
                }
                else
                {
                    newMaterial = Instantiate(_cintooTransparentModelMaterial);
                }

                // Needed because CintooColorToColor leaves alpha at 0; this line always sets it,
                // to 1 for opaque materials.
                colorToUse.a = alphaValue;
                newMaterial.color = colorToUse;
                newMaterial.SetColor("_SpecularColor", specularColor);

                _modelMaterials[modelID][matIndex] = newMaterial;
            }
        }

        /// <summary>
        /// Returns the given model material based on the id of the material required
        /// </summary>
        /// <param name="modelID"> Id of the model</param>
        /// <param name="materialID"> Id of the material to return in the model</param>
        public Material GetModelMaterial(string modelID, int materialID)
        {
            if (_modelMaterials.ContainsKey(modelID))
            {
                // materialID must be a valid index into the model's material list.
                return _modelMaterials[modelID][materialID];
            }

            return _cintooScanMaterial;
        }

        public void CreateTagGroupMaterial(CintooTagGroup tagGroup)
        {
            var tagID = tagGroup.ListID;
            // One material per tag list ID; a repeated ID keeps the first colour.
            if (_tagMaterials.ContainsKey(tagID))
            {
                return;
            }

            Material mat = Instantiate(_cintooOriginalTagMaterial);
            mat.color = tagGroup.TagGroupColor;
            _tagMaterials[tagID] = mat;
        }

        /// <summary>
        /// Returns the material of the given tag list
        /// </summary>
        /// <param name="tagListID"> Id of the tag list</param>
        public Material GetTagMaterial(string tagListID)
        {
            // Unity's bool conversion also treats a destroyed material as missing, so the original
            // tag material is returned instead.
            if (_tagMaterials.TryGetValue(tagListID, out var tagMaterial) && tagMaterial)
            {
                return tagMaterial;
            }

            return _cintooOriginalTagMaterial;
        }

        public void AlterScanOpacity(float opacity)
        {
            // The input is scaled by 0.05, so 20 gives 1 (opaque) and 10 gives 0.5. When the scan
            // leaves 1, shaders switch to transparent. When it returns to exactly 1, shaders are
            // chosen again by each material's colour alpha. Otherwise only "_Alpha" changes. For
            // example, 10 then 20 goes from 1 to 0.5 (transparent) and back to 1 (reset).
            opacity *= 0.05f;
            if (opacity != _scanOpacity)
            {
                if (_scanOpacity == 1)
                {
                    _cintooScanMaterial.shader = _transparentScanShader;
                    SetMaterialOpacity(ref _cintooScanMaterial, opacity);
                    AlterScanMaterials(opacity);
                }
                else if (opacity == 1)
                {
                    _cintooScanMaterial.shader = _opaqueScanShader;
                    ResetScanMaterials();
                }
                else
                {
                    SetMaterialOpacity(ref _cintooScanMaterial, opacity);
                    UpdateScanOpacityValues(opacity);
                }
                
                _scanOpacity = opacity;
            }
        }

        public void AlterModelOpacity(float opacity)
        {
            // Same scale and three cases as the scan version. The transparent model template
            // always gets the new "_Alpha", so later model materials inherit it.
            opacity *= 0.05f;
            if (opacity != _modelOpacity)
            {
                if (_modelOpacity == 1)
                {
                    AlterModelMaterials(opacity);
                }
                else if (opacity == 1)
                {
                    ResetModelMaterials();
                }
                else
                {
                    UpdateModelOpacityValues(opacity);
                }

                SetMaterialOpacity(ref _cintooTransparentModelMaterial, opacity);
                _modelOpacity = opacity;
            }
        }

        public void ClearScanMaterials(string scanID)
        {
            // Destroys one scan's materials and removes its entry; an unknown ID is ignored.
            if (!_scanMaterials.ContainsKey(scanID))
            {
                return;
            }

            foreach (var mat in _scanMaterials[scanID])
            {
                Destroy(mat);
            }

            _scanMaterials.Remove(scanID);
        }

        /// <summary>
        /// Destroys every per-scan, per-model and tag material and empties all three maps. The
        /// working templates from Awake are kept.
        /// </summary>
        public void ClearMaterialInstances()
        {
            foreach (var kvPair in _scanMaterials)
            {
                foreach (var mat in kvPair.Value)
                {
                    Destroy(mat);
                }
            }

            _scanMaterials.Clear();

            foreach (var kvPair in _modelMaterials)
            {
                foreach (var mat in kvPair.Value)
                {
                    Destroy(mat);
                }
            }

            _modelMaterials.Clear();

            foreach (var kvPair in _tagMaterials)
            {
                Destroy(kvPair.Value);
            }

            _tagMaterials.Clear();
        }

        private Color CintooColorToColor(Color<float> cintooColor)
        {
            // Copies red, green and blue only; alpha stays at the default 0 until the caller sets
            // it.
            return new Color()
            {
                r = cintooColor.red,
                g = cintooColor.green,
                b = cintooColor.blue,
            };
        }

        #region Scan Shader Handling
        private void AlterScanMaterials(float opacity)
        {
            // Each material's "_CintooPos" vector is read before the shader swap and written back
            // afterwards, so the value is carried across the change.
            var cintooPosAttribute = "_CintooPos";
            foreach (var kvPair in _scanMaterials)
            {
                for (int matIndex = 0; matIndex < kvPair.Value.Length; matIndex++)
                {
                    var posData = (Vector3)kvPair.Value[matIndex].GetVector(cintooPosAttribute);
                    
                    kvPair.Value[matIndex].shader = _transparentScanShader;
                    SetMaterialOpacity(ref kvPair.Value[matIndex], opacity);

                    kvPair.Value[matIndex].SetVector(cintooPosAttribute, posData);
                }
            }
        }

        private void ResetScanMaterials()
        {
            var cintooPosAttribute = "_CintooPos";
            foreach (var kvPair in _scanMaterials)
            {
                foreach (var mat in kvPair.Value)
                {
                    var posData = (Vector3)mat.GetVector(cintooPosAttribute);
                    // A material whose colour alpha is exactly 1 gets the opaque shader; any other
                    // keeps the transparent one.
                    if (mat.color.a == 1f)
                    {
                        mat.shader = _opaqueScanShader;
                    }
                    else
                    {
                        mat.shader = _transparentScanShader;
                    }

                    mat.SetVector(cintooPosAttribute, posData);
                }
            }
        }

        /// <summary>
        /// Only changes "_Alpha" on each scan material; shaders are left as they are.
        /// </summary>
        private void UpdateScanOpacityValues(float opacity)
        {
            foreach (var kvPair in _scanMaterials)
            {
                for (int matIndex = 0; matIndex < kvPair.Value.Length; matIndex++)
                {
                    SetMaterialOpacity(ref kvPair.Value[matIndex], opacity);
                }
            }
        }
        #endregion
        #region Model Shader Handling
        /// <summary>
        /// Switches every model material to the transparent shader and sets its "_Alpha". Unlike
        /// the scan version, it does not carry over any vector.
        /// </summary>
        private void AlterModelMaterials(float opacity)
        {
            foreach (var kvPair in _modelMaterials)
            {
                for (int matIndex = 0; matIndex < kvPair.Value.Length; matIndex++)
                {
                    kvPair.Value[matIndex].shader = _transparentModelShader;
                    SetMaterialOpacity(ref kvPair.Value[matIndex], opacity);
                }
            }
        }

        private void ResetModelMaterials()
        {
            foreach (var kvPair in _modelMaterials)
            {
                foreach (var mat in kvPair.Value)
                {
                    // Same rule as for scans: colour alpha exactly 1 means opaque. The "_Alpha"
                    // value is not touched here.
                    if (mat.color.a == 1f)
                    {
                        mat.shader = _opaqueModelShader;
                    }
                    else
                    {
                        mat.shader = _transparentModelShader;
                    }
                }
            }
        }

        private void UpdateModelOpacityValues(float opacity)
        {
            foreach (var kvPair in _modelMaterials)
            {
                for (int matIndex = 0; matIndex < kvPair.Value.Length; matIndex++)
                {
                    SetMaterialOpacity(ref kvPair.Value[matIndex], opacity);
                }
            }
        }
        #endregion

        /// <summary>
        /// Writes the shader's "_Alpha" float; the colour's alpha is left unchanged.
        /// </summary>
        private void SetMaterialOpacity(ref Material material, float opacity)
        {
            material.SetFloat("_Alpha", opacity);
        }

        private void Awake()
        {
            // Copies the assigned materials once at startup. Every later Instantiate and shader
            // change works on these copies.
            _cintooScanMaterial = Instantiate(_cintooOriginalScanMaterial);

            _cintooOpaqueModelMaterial = Instantiate(_cintooOriginalOpaqueModelMaterial);
            _cintooTransparentModelMaterial = Instantiate(_cintooOriginalTransparentModelMaterial);
        }
    }
}
