/*
 * Extends the model tile with tooltip support. After the base setup, SetFile builds a tip string
 * for the item's type: from its name and size, or for folders from its folder and item counts. In
 * the scenery data view, CAD files without outputs get the blocking panel when they are already
 * loaded as scenery. Selecting the tile, or moving the pointer off an interactable tile, hides the
 * tooltip, so _tooltipManager must be set before either happens.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.External;
using XR.ProductionLayout;
using XR.Utility;

namespace XR.ModelSelect
{
    [RequireComponent(typeof(Image), typeof(Button))]
    public class BaseModelButtonViewModelBase : BaseModelButtonViewModel, IPointerExitHandler
    {
        protected ITooltipManager _tooltipManager;
        protected string _tipText;

        public override void SetFile(ModelListingSelectable modelListingSelectable, bool isLibrary = false, bool isGuide = false)
        {
            // The base setup runs first, so the scenery check below replaces whatever blocking
            // state the cache setup chose.
            base.SetFile(modelListingSelectable, isLibrary, isGuide);

            EModelListingSelectableType selectableType = modelListingSelectable.SelectableType;

            switch (selectableType)
            {
                case EModelListingSelectableType.ProjectFolder:
                    ProjectFolder projectFolder = modelListingSelectable as ProjectFolder;
                    string tipMessage = "";
                    // Folders are listed only when there are any: 2 folders and 5 items give "2
                    // Folders, 5 Items", while 0 folders and 1 item give "1 Item".
                    if ( projectFolder.FoldersCount != 0)
                    {
                        tipMessage += projectFolder.FoldersCount.ToString();
                        tipMessage += projectFolder.FoldersCount == 1 ? " Folder, " : " Folders, ";
                    }
                    tipMessage += projectFolder.SelectableCount.ToString();
                    tipMessage += projectFolder.SelectableCount == 1 ? " Item" : " Items";

                    _tipText = tipMessage;
                    break;
                case EModelListingSelectableType.CADFile:
                    CADFile cadFile = modelListingSelectable as CADFile;
                    if (cadFile.IsPosedModel)
                    {
                        _tipText = cadFile.Name;
                    }
                    else
                    {
                        // An item with an empty Id shows FileSize as is; others convert it to a
                        // long and format it with ToSizeString, as the guide and panoramic cases
                        // below also do.
                        _tipText = $"{cadFile.Name} ({(cadFile.Id == System.Guid.Empty ? cadFile.FileSize.ToString() : System.Convert.ToInt64(cadFile.FileSize).ToSizeString())})";
                    }
                    
                    // Runs only when a base component manager instance exists; files with outputs
                    // keep the blocking state set earlier.
                    if (_linkedSelectModelVM.CurrentDataViewMode == EDataViewMode.Scenery && BaseComponentManagerBase.Instance != null)
                    {
                        if (cadFile.Outputs == null || cadFile.Outputs.Length == 0)
                        {
                            bool isScenery = BaseComponentManagerBase.Instance.IsSceneryAlreadyLoaded(cadFile.Id);
                            _blockingPanel.SetPanelActiveState(isScenery, "Loaded as Scenery");
                        }
                    }

                    break;
                case EModelListingSelectableType.Guide:
                    Guide guide = modelListingSelectable as Guide;
                    _tipText = $"{guide.Name} ({(guide.Id == System.Guid.Empty ? guide.FileSize.ToString() : System.Convert.ToInt64(guide.FileSize).ToSizeString())})";
                    break;
                case EModelListingSelectableType.Panoramic:
                    PanoramicFile panoramicFile = modelListingSelectable as PanoramicFile;
                    _tipText = $"{panoramicFile.Name} ({(panoramicFile.Id == System.Guid.Empty ? panoramicFile.FileSize.ToString() : System.Convert.ToInt64(panoramicFile.FileSize).ToSizeString())})";
                    break;
            }
        }

        /// <summary>
        /// See <see cref="BaseModelButtonViewModel.OnSelect"/>
        /// This version additionally hides the tooltip display.
        /// </summary>
        public override void OnSelect()
        {
            _tooltipManager.HideTooltip();
            base.OnSelect();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Non-interactable tiles leave the tooltip alone on pointer exit.
            if (_button.interactable)
            {
                _tooltipManager.HideTooltip();
            }
        }
    }
}
