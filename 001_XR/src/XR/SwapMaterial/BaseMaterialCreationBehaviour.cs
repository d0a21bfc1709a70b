/*
 * Drives a material editor that previews edits on a sample renderer and saves the result as a
 * named custom material. It keeps two working copies of the manager's base materials, one opaque
 * and one transparent. Colour, metallic and smoothness changes on a 0–255 scale are written into
 * both copies. The renderer shows whichever copy matches the current alpha. Saving clones the copy
 * on display and hands it to the custom materials store. A timed blocking panel then dims and
 * locks the main UI while the save message shows.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using XR.Utility;

namespace XR.SwapMaterial
{
    public abstract class BaseMaterialCreationBehaviour : MaterialCreationBase
    {
        /// <summary>
        /// Receives saved materials; its return value decides whether the message says overwritten
        /// or new.
        /// </summary>
        [SerializeField] private CustomMaterialsBehaviour _customMaterialsBehaviour;
        [SerializeField] private MeshRenderer _exampleMaterialRenderer;

        [Header("Blocking Panel")]
        [SerializeField] private float _savedMessageDisplayTime = 1.25f;
        [SerializeField] private GameObject _saveButton;

        [Header("UI Elements")]
        [SerializeField] private TMP_InputField _materialName;
        [SerializeField] private Slider _metallicSlider;
        [SerializeField] private Slider _smoothnessSlider;
        [SerializeField] private CanvasGroup _mainUICanvasGroup;
        [SerializeField] private GameObject _blockingPanel;
        [SerializeField] private TextMeshProUGUI _blockingPanelMessageText;

        /// <summary>
        /// Working copies owned by this editor; both are always updated so that switching between
        /// opaque and transparent keeps every edit.
        /// </summary>
        private Material _currentExampleOpaqueMaterial;
        private Material _currentExampleTransparentMaterial;
        /// <summary>
        /// True while the transparent copy is on the renderer; follows the alpha channel.
        /// </summary>
        private bool _isTransparentMaterial;
        /// <summary>
        /// Guards InitializeDefaultProperties so that Start does not overwrite a material already
        /// loaded by EditCustomMaterial.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Running hide timer, kept so that a second save can restart it.
        /// </summary>
        private Coroutine _savedMessageCoroutine;
        private Color _currentMaterialColour = Color.white;

        protected abstract void SetColourPickerColour(Color colour);

        /// <summary>
        /// Values arrive on a 0–255 slider scale and are stored as 0–1. For example, 128 becomes
        /// about 0.502. Whatever property changed, the full current colour is then written to both
        /// copies again.
        /// </summary>
        public void ChangeColourValues(MaterialPropertyType property, float value)
        {
            value /= 255f;
            switch (property)
            {
                case MaterialPropertyType.ColourR:
                    _currentMaterialColour.r = value;
                    break;
                case MaterialPropertyType.ColourG:
                    _currentMaterialColour.g = value;
                    break;
                case MaterialPropertyType.ColourB:
                    _currentMaterialColour.b = value;
                    break;
                case MaterialPropertyType.ColourA:
                    // Alpha picks the copy shown: only exactly 255 (1.0) counts as opaque. So 254
                    // swaps the transparent copy in, and 255 swaps the opaque copy back. The flag
                    // check keeps the renderer from being reassigned on every alpha update.
                    if (_isTransparentMaterial && value == 1f)
                    {
                        _isTransparentMaterial = false;
                        _exampleMaterialRenderer.sharedMaterial = _currentExampleOpaqueMaterial;
                    }
                    else if (!_isTransparentMaterial && value != 1f)
                    {
                        _isTransparentMaterial = true;
                        _exampleMaterialRenderer.sharedMaterial = _currentExampleTransparentMaterial;
                    }
                    _currentMaterialColour.a = value;
                    break;
                case MaterialPropertyType.Metallic:
                    _currentExampleOpaqueMaterial.SetFloat("_Metallic", value);
                    _currentExampleTransparentMaterial.SetFloat("_Metallic", value);
                    break;
                case MaterialPropertyType.Smoothness:
                    // Each name is checked on both copies because built-in and pipeline shaders
                    // name smoothness differently, and a copy may have either, both or neither.
                    if (_currentExampleOpaqueMaterial.HasProperty("_Glossiness"))
                    {
                        _currentExampleOpaqueMaterial.SetFloat("_Glossiness", value);
                    }

                    if (_currentExampleTransparentMaterial.HasProperty("_Glossiness"))
                    {
                        _currentExampleTransparentMaterial.SetFloat("_Glossiness", value);
                    }

                    if (_currentExampleOpaqueMaterial.HasProperty("_Smoothness"))
                    {
                        _currentExampleOpaqueMaterial.SetFloat("_Smoothness", value);
                    }

                    if (_currentExampleTransparentMaterial.HasProperty("_Smoothness"))
                    {
                        _currentExampleTransparentMaterial.SetFloat("_Smoothness", value);
                    }
                    break;
            }

            // Set the colour of the material
            if (_currentExampleOpaqueMaterial.HasProperty("_BaseColor"))
            {
                _currentExampleOpaqueMaterial.SetColor("_BaseColor", _currentMaterialColour);
            }
            else
            {
                _currentExampleOpaqueMaterial.SetColor("_Color", _currentMaterialColour);
            }
            if (_currentExampleTransparentMaterial.HasProperty("_BaseColor"))
            {
                _currentExampleTransparentMaterial.SetColor("_BaseColor", _currentMaterialColour);
            }
            else
            {
                _currentExampleTransparentMaterial.SetColor("_Color", _currentMaterialColour);
            }
        }

        /// <summary>
        /// The copy on display is cloned, so later edits in the editor do not change the saved
        /// material. A name that already exists is reported as an overwrite.
        /// </summary>
        public void SaveMaterial()
        {
            VerboseDebug.Log($"Saving Custom Material: {_materialName.text}", LogType.Log);
            string materialName = _materialName.text;
            Material material = new Material(_isTransparentMaterial ? _currentExampleTransparentMaterial : _currentExampleOpaqueMaterial)
            {
                name = materialName,
            };
            bool wasMaterialOverwritten = _customMaterialsBehaviour.AddCustomMaterial(materialName, material);
            if (wasMaterialOverwritten)
            {
                ShowSavedMessage($"Custom Material Overwritten\n<b>{materialName}</b>");
            }
            else
            {
                ShowSavedMessage($"New Custom Material Saved\n<b>{materialName}</b>");
            }
        }

        /// <summary>
        /// Keeps both copies named after the input field, so the copy on the renderer always
        /// carries the current name.
        /// </summary>
        public void CustomMaterialNameChanged()
        {
            _currentExampleOpaqueMaterial.name = _materialName.text;
            _currentExampleTransparentMaterial.name = _materialName.text;
        }

        public override void SetSaveStatus(bool savePossible)
        {
            _saveButton.SetActive(savePossible);
        }

        /// <summary>
        /// Defaults are created first when needed, so the other working copy exists. Only the copy
        /// matching the material's alpha is replaced with a clone, and the other copy keeps its
        /// current state. The UI is then filled from the clone, with 0–1 values scaled back to
        /// 0–255 for the sliders.
        /// </summary>
        public void EditCustomMaterial(Material customMaterial)
        {
            if (!_initialized)
            {
                InitializeDefaultProperties();
            }
            _currentMaterialColour = customMaterial.color;
            if (customMaterial.color.a == 1f)
            {
                _currentExampleOpaqueMaterial =  new Material(customMaterial);
                _exampleMaterialRenderer.sharedMaterial = _currentExampleOpaqueMaterial;
                _isTransparentMaterial = false;
            }
            else
            {
                _currentExampleTransparentMaterial = new Material(customMaterial);
                _exampleMaterialRenderer.sharedMaterial = _currentExampleTransparentMaterial;
                _isTransparentMaterial = true;
            }
            SetColourPickerColour(_currentMaterialColour);
            _materialName.text = _exampleMaterialRenderer.sharedMaterial.name;
            _metallicSlider.value = _exampleMaterialRenderer.sharedMaterial.GetFloat("_Metallic") * 255f;
            // Reads "_Glossiness", or "_Smoothness" when the shader lacks it, like
            // ChangeColourValues.
            _smoothnessSlider.value = _exampleMaterialRenderer.sharedMaterial.GetFloat(_exampleMaterialRenderer.sharedMaterial.SmoothnessProperty()) * 255f;
        }

        /// <summary>
        /// Builds both working copies from the manager's base materials and shows the opaque one.
        /// Metallic and smoothness start at 178 on the 0–255 scale, which is 178/255 ≈ 0.698 on the
        /// material.
        /// </summary>
        protected virtual void InitializeDefaultProperties()
        {
            _currentExampleOpaqueMaterial = new Material(BaseSwapMaterialManager.Instance.GetOpaqueMaterial)
            {
                name = _materialName.text,
            };
            _currentExampleTransparentMaterial = new Material(BaseSwapMaterialManager.Instance.GetTransparentMaterial)
            {
                name = _materialName.text,
            };
            _exampleMaterialRenderer.sharedMaterial = _currentExampleOpaqueMaterial;
            _currentExampleOpaqueMaterial.SetColor("_Color", _currentMaterialColour);
            _currentExampleOpaqueMaterial.SetFloat("_Metallic", 0.69803923f);
            _currentExampleOpaqueMaterial.SetFloat("_Glossiness", 0.69803923f);
            _metallicSlider.value = 178f;
            _smoothnessSlider.value = 178f;
            _initialized = true;
        }

        /// <summary>
        /// Forwards only the channels that differ from the stored colour, scaling them up by 255
        /// because ChangeColourValues divides by 255.
        /// </summary>
        protected void OnColourPickerValueChanged(Color newColour)
        {
            if (_currentMaterialColour.r != newColour.r)
            {
                ChangeColourValues(MaterialPropertyType.ColourR, newColour.r * 255f);
            }
            if (_currentMaterialColour.g != newColour.g)
            {
                ChangeColourValues(MaterialPropertyType.ColourG, newColour.g * 255f);
            }
            if (_currentMaterialColour.b != newColour.b)
            {
                ChangeColourValues(MaterialPropertyType.ColourB, newColour.b * 255f);
            }
            if (_currentMaterialColour.a != newColour.a)
            {
                ChangeColourValues(MaterialPropertyType.ColourA, newColour.a * 255f);
            }
        }

        private void ShowSavedMessage(string message)
        {
            SetBlockingUIState(true);
            _blockingPanelMessageText.text = message;

            // Restarting the timer makes the newest message stay up for the full display time.
            if (_savedMessageCoroutine != null)
            {
                StopCoroutine(_savedMessageCoroutine);
            }
            _savedMessageCoroutine = StartCoroutine(HideSavedMessageAfterDelay(_savedMessageDisplayTime));
        }

        private IEnumerator HideSavedMessageAfterDelay(float delayInSeconds)
        {
            yield return new WaitForSeconds(delayInSeconds);

            SetBlockingUIState(false);
            _savedMessageCoroutine = null;
        }

        /// <summary>
        /// Dims the main UI to half opacity and blocks input on it while the panel is shown.
        /// </summary>
        private void SetBlockingUIState(bool blocking)
        {
            _blockingPanel.SetActive(blocking);
            _mainUICanvasGroup.interactable = !blocking;
            _mainUICanvasGroup.alpha = blocking ? 0.5f : 1f;
        }

        private void Start()
        {
            if (!_initialized)
            {
                InitializeDefaultProperties();
            }
        }

        private void OnEnable()
        {
            SetBlockingUIState(false);
        }

        /// <summary>
        /// Clears the stored timer and unblocks the UI, so the editor comes back usable the next
        /// time it is enabled.
        /// </summary>
        private void OnDisable()
        {
            if (_savedMessageCoroutine != null)
            {
                StopCoroutine(_savedMessageCoroutine);
            }
            _savedMessageCoroutine = null;
            SetBlockingUIState(false);
        }

    }
}
