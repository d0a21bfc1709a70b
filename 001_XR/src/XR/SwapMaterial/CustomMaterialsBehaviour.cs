/*
 * Keeps the user's custom materials in a name-keyed dictionary that mirrors an XML file in the
 * file cache, and shows them a page at a time across a fixed set of slot buttons. Awake sets the
 * page size to the slot count, links the slots and loads the file, rebuilding each material from
 * an opaque or transparent template. Every add, rename, overwrite or delete rewrites the whole
 * file and redraws the current page. An options panel tracks one selected material for rename,
 * edit and delete.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using TMPro;
using XR.General;
using XR.External;
using XR.Utility;

namespace XR.SwapMaterial
{
    public class CustomMaterialsBehaviour : MonoBehaviour
    {
        [SerializeField]
        private SwapMaterialsViewModel _swapMaterialsViewModel;
        /// <summary>
        /// Keys are material names; rename and delete remove by material.name, so each key must
        /// stay equal to its material's name.
        /// </summary>
        private readonly Dictionary<string, Material> _materialList = new Dictionary<string, Material>();

        [Header("UI Elements")]
        [SerializeField]
        private TextMeshProUGUI _noMaterialsText;
        [SerializeField]
        private TextMeshProUGUI _pageText;
        [SerializeField]
        private ButtonBehaviour _previousPageButton;
        [SerializeField]
        private ButtonBehaviour _nextPageButton;

        [Header("Blank Materials")]
        [SerializeField]
        private Material _blankOpaqueMaterial;
        [SerializeField]
        private Material _blankTransparentMaterial;

        [Header("Material Slots")]
        [SerializeField]
        private List<CustomMaterialEntryButton> _materialEntries;

        private string _materialStoreFullPath;
        private int _itemsPerPage;
        private int _currentPageIndex;
        /// <summary>
        /// Recomputed by every ShowPage and read by UpdatePageUIElements.
        /// </summary>
        private int _numberOfPages;

        [Header("Custom Options")]
        [SerializeField]
        private Transform _customOptionsPanel;
        /// <summary>
        /// Material chosen through a slot's options button; rename, edit and delete act on it, and
        /// HideCustomMaterialPanel does not clear it.
        /// </summary>
        private Material _customOptionsSelectedMaterial;

        [SerializeField]
        private TMP_InputField _renameField;
        [SerializeField]
        private GameObject _confirmRenameButton;

        [Header("Material Creation Behaviour")]
        [SerializeField]
        private MaterialCreationBehaviour _materialCreationBehaviour;

        /// <summary>
        /// Adds or replaces a material under materialName, rewrites the file and redraws the
        /// current page; returns true only when an existing entry of that name was replaced.
        /// </summary>
        public bool AddCustomMaterial(string materialName, Material material)
        {
            bool nameOverwritten = false;

            if (_materialList.ContainsKey(materialName))
            {
                Debug.LogWarningFormat("Material name {0} already present within dictionary, overwriting existing", materialName);

                bool editingCurrentlyEditedMaterial = false;

                // Compared by name, not reference: overwriting the material whose name matches the
                // current paintbrush material reselects the new one so the brush uses it.
                if(_swapMaterialsViewModel.GetCurrentPaintbrushMaterial != null)
                {
                    editingCurrentlyEditedMaterial = materialName == _swapMaterialsViewModel.GetCurrentPaintbrushMaterial.name;
                }

                _materialList[materialName] = material;
                nameOverwritten = true;

                if (editingCurrentlyEditedMaterial)
                {
                    _swapMaterialsViewModel.SelectMaterial(material);
                }

            }
            else
            {
                _materialList.Add(materialName, material);
            }

            SaveCustomMaterials();
            ShowPage(_currentPageIndex);

            return nameOverwritten;

        }

        public void OpenCustomOptionsPanel(Material customMaterial, Transform menuSpawnPosition)
        {
            _customOptionsSelectedMaterial = customMaterial;
            _customOptionsPanel.position = menuSpawnPosition.position;
            _customOptionsPanel.gameObject.SetActive(true);
        }

        public void HideCustomMaterialPanel()
        {
            _customOptionsPanel.gameObject.SetActive(false);
            _confirmRenameButton.SetActive(false);
            _renameField.text = string.Empty;
        }

        public void SaveCustomMaterial()
        {

        }

        public void RenameCustomMaterial()
        {
            // Trim removes only zero-width spaces (U+200B) from both ends; ordinary spaces are
            // kept.
            string materialName = _renameField.text.Trim('\u200B');

            // Removing under the old name first stops the old key staying in the dictionary next
            // to the new one.
            _materialList.Remove(_customOptionsSelectedMaterial.name);

            _customOptionsSelectedMaterial.name = materialName;
            // If another material already uses the new name, AddCustomMaterial replaces that entry
            // with this one.
            AddCustomMaterial(materialName, _customOptionsSelectedMaterial);

            HideCustomMaterialPanel();
        }

        public void EditCustomMaterial()
        {
            // Switches the custom menu to creation mode before the selected material is handed to
            // the creator for editing.
            _swapMaterialsViewModel.ChangeCustomMenu((int)CustomMaterialPanelMode.CreateMaterial);
            HideCustomMaterialPanel();
            _materialCreationBehaviour.EditCustomMaterial(_customOptionsSelectedMaterial);
        }

        public void DeleteCustomMaterial()
        {
            _materialList.Remove(_customOptionsSelectedMaterial.name);
            SaveCustomMaterials();
            ShowPage(_currentPageIndex);
            HideCustomMaterialPanel();
        }

        public void NextPage()
        {
            HideCustomMaterialPanel();
            // Page bounds are left to the pagination buttons, whose interactable state
            // UpdatePageUIElements sets.
            ShowPage(_currentPageIndex + 1);
        }

        public void PreviousPage()
        {
            HideCustomMaterialPanel();
            ShowPage(_currentPageIndex - 1);
        }

        private void LoadCustomMaterials()
        {
            if (File.Exists(_materialStoreFullPath))
            {
                CustomMaterialDefinition materials = new CustomMaterialDefinition();

                XmlSerializer XS = new XmlSerializer(typeof(CustomMaterialDefinition));

                using (Stream XmlStream = new FileStream(_materialStoreFullPath, FileMode.Open))
                {
                    // A malformed file makes Deserialize throw out of this method, so ShowPage(0)
                    // is not reached.
                    materials = (CustomMaterialDefinition)XS.Deserialize(XmlStream);
                }

                foreach (CustomMaterial customMaterial in materials.Materials)
                {
                    Material material;

                    // Only an alpha of exactly 1 uses the opaque template; any lower value, e.g.
                    // 0.5, uses the transparent one.
                    if (customMaterial.MaterialProperties.Alpha == 1f)
                    {
                        material = new Material(_blankOpaqueMaterial);
                    }
                    else
                    {
                        material = new Material(_blankTransparentMaterial);
                    }

                    Color col = new Color()
                    {
                        r = customMaterial.MaterialProperties.Red,
                        g = customMaterial.MaterialProperties.Green,
                        b = customMaterial.MaterialProperties.Blue,
                        a = customMaterial.MaterialProperties.Alpha
                    };
                    material.color = col;
                    material.SetFloat("_Metallic", customMaterial.MaterialProperties.Metallic);

                    // Both smoothness names are checked so whichever the template shader has
                    // receives the saved value; a shader with neither keeps its default.
                    if (material.HasFloat("_Glossiness"))
                    {
                        material.SetFloat("_Glossiness", customMaterial.MaterialProperties.Smoothness);
                    }
                    if (material.HasFloat("_Smoothness"))
                    {
                        material.SetFloat("_Smoothness", customMaterial.MaterialProperties.Smoothness);
                    }

                    material.name = customMaterial.MaterialName;
                    // A name repeated in the file keeps its last occurrence.
                    if (_materialList.ContainsKey(material.name))
                    {
                        _materialList[material.name] = material;
                    }
                    else
                    {
                        _materialList.Add(material.name, material);
                    }

                }
            }
            else
            {
                // With no file, the dictionary is emptied and page 0 shows the empty state.
                _materialList.Clear();
            }

            ShowPage(0);

        }

        /// <summary>
        /// Rewrites the whole file from the dictionary; smoothness is read from _Glossiness, or from
        /// _Smoothness when the shader lacks it.
        /// </summary>
        private void SaveCustomMaterials()
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = true;
            using (XmlWriter writer = XmlWriter.Create(_materialStoreFullPath, settings))
            {

                writer.WriteStartElement("CustomMaterials");

                foreach (var keyVal in _materialList)
                {
                    writer.WriteStartElement("Material");
                    // The dictionary key, not material.name, is written as the Name attribute.
                    writer.WriteAttributeString("Name", keyVal.Key);

                    writer.WriteStartElement("Colour");
                    Color mat = keyVal.Value.color;
                    // Invariant culture writes decimals with a dot, e.g. 0.5 rather than 0,5,
                    // which XmlSerializer needs when LoadCustomMaterials reads the file back.
                    writer.WriteAttributeString("Red", mat.r.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Green", mat.g.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Blue", mat.b.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Alpha", mat.a.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Metallic", keyVal.Value.GetFloat("_Metallic").ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Smoothness", keyVal.Value.GetFloat(keyVal.Value.SmoothnessProperty()).ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();  // Close out of CustomMaterials
                writer.Close();            // Finish the Xml Document 
            }
        }

        /// <summary>
        /// Fills the slots with the items of page index in dictionary enumeration order and hides
        /// slots past the last item.
        /// </summary>
        private void ShowPage(int index)
        {
            List<string> keys = new List<string>(_materialList.Keys);

            int totalItems = keys.Count;

            // E.g. 7 materials with 3 slots gives ceil(7 / 3) = 3 pages; page 2 starts at item 6,
            // shows it in slot 0 and hides slots 1 and 2.
            _numberOfPages = Mathf.CeilToInt((float)totalItems / _itemsPerPage);

            bool materialsToShow = false;
            int j = 0;

            // i walks the page's global item range while j counts slots from 0.
            for (int i = index * _itemsPerPage; i < (index * _itemsPerPage) + _itemsPerPage; i++)
            {
                if (i >= totalItems)
                {
                    _materialEntries[j].SetVisualsActive(false);
                }
                else
                {
                    _materialEntries[j].MeshRenderer.material = _materialList[keys[i]];
                    _materialEntries[j].SetVisualsActive(true);

                    materialsToShow = true;

                    _materialEntries[j].AdditionalOptions.SetActive(true);
                }
                j++;
            }

            _currentPageIndex = index;

            // A page after the first that shows nothing, e.g. after deleting its only material,
            // falls back one page; recursion stops at page 0 or at a page with materials.
            if (_currentPageIndex > 0 && !materialsToShow)
            {
                PreviousPage();
            }
            else
            {
                _noMaterialsText.gameObject.SetActive(!materialsToShow);

                //Update page text and disable pagination buttons if needed.
                UpdatePageUIElements();
            }
        }

        private void UpdatePageUIElements()
        {
            _previousPageButton.interactable = _currentPageIndex > 0;
            // With zero materials there are 0 pages, and 0 < -1 is false, so Next stays disabled.
            _nextPageButton.interactable = _currentPageIndex < (_numberOfPages - 1);

            // Zero pages is displayed as 1, so an empty list reads 1 / 1 rather than 1 / 0.
            string pageNum = _numberOfPages < 1 ? "1" : _numberOfPages.ToString();

            _pageText.text = string.Format("{0} / {1}", _currentPageIndex + 1, pageNum);
        }

        private void Awake()
        {
            // The store path and page size must be set before LoadCustomMaterials, which reads the
            // path and pages by _itemsPerPage.
            _materialStoreFullPath = Managers.Get<FileCacheManager>().CustomMaterialsFileFullPath;

            _itemsPerPage = _materialEntries.Count;

            foreach (CustomMaterialEntryButton entryButton in _materialEntries)
            {
                entryButton.LinkCustomMaterialsManager(this);
            }

            LoadCustomMaterials();
        }

        private void Start()
        {
            _blankOpaqueMaterial = new Material(BaseSwapMaterialManager.Instance.GetOpaqueMaterial);
            _blankTransparentMaterial = new Material(BaseSwapMaterialManager.Instance.GetTransparentMaterial);
        }
    }

}
