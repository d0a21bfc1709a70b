/*
 * Adds tooltip text to the experience tile: SetFile lets the base class set up the display first,
 * then builds a tip string for the project folder or experience shown. Selecting the tile, or
 * moving the pointer off it while it is interactable, hides the tooltip.
 */
using XR.External;
using UnityEngine;
using UnityEngine.EventSystems;

namespace XR.ModelSelect
{
    public class BaseExperienceButtonViewModelBase : BaseExperienceButtonViewModel, IPointerExitHandler
    {
        protected ITooltipManager _tooltipManager;
        protected string _tipText;

        public override void SetFile(ModelListingSelectable modelListingSelectable)
        {
            base.SetFile(modelListingSelectable);

            switch (modelListingSelectable.SelectableType)
            {
                case EModelListingSelectableType.ProjectFolder:
                    var projectFolder = modelListingSelectable as ProjectFolder;

                    // The folder count is left out when it is zero. For example, 0 folders and 1
                    // experience give "1 Experience", and 2 folders with 3 experiences give "2
                    // Folders, 3 Experiences".
                    string projectFolderTip = "";
                    if (projectFolder.FoldersCount != 0)
                    {
                        projectFolderTip += projectFolder.FoldersCount.ToString();
                        projectFolderTip += projectFolder.FoldersCount == 1 ? " Folder, " : " Folders, ";
                    }
                    projectFolderTip += projectFolder.SelectableCount.ToString();
                    projectFolderTip += projectFolder.SelectableCount == 1 ? " Experience" : " Experiences";
                    _tipText = projectFolderTip;
                    break;

                case EModelListingSelectableType.Experience:
                    var experience = modelListingSelectable as Experience;
                    _tipText = experience.Name + " (" + experience.AssociatedCADFile.Name + ")";
                    break;
            }
        }

        public override void OnSelect()
        {
            // The tooltip is hidden before the base selection starts, which in paged mode awaits
            // acquiring the linked model.
            _tooltipManager.HideTooltip();
            base.OnSelect();
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            if (_button.interactable)
                _tooltipManager.HideTooltip();
        }
    }
}
