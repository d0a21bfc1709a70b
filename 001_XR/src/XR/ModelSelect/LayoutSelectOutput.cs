/*
 * Overlay that shows one selected CAD file's name, size, date and thumbnail along with its
 * user-selectable outputs. From it the user loads either the default model or one output through
 * the linked model-select panel. Initialise must be called once first to link that panel and set
 * up the sort buttons. Display then fills the details, and UpdateOutputListingSort sorts the
 * output array in place, scrolls to the top and rebuilds the list. The list reuses a pool of
 * OutputDisplayButton instances: it grows by instantiating the prefab and hides surplus buttons
 * instead of destroying them.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.ProductionLayout;
using XR.UI;
using XR.Utility;

namespace XR.ModelSelect
{
    public class LayoutSelectOutput : MonoBehaviour
    {
        [SerializeField]
        TMP_Text _modelNameText;
        [SerializeField]
        TMP_Text _modelSizeText;
        [SerializeField]
        TMP_Text _modelDateText;
        [SerializeField]
        Image _modelThumbnail;
        
        [Header("Outputs Listing")]
	    [SerializeField]
	    Transform _outputButtonContainer;
	    [SerializeField]
	    OutputDisplayButton _outputSelectButtonPrefab;
        [SerializeField]
        GameObject _noOutputsMessage;
        [SerializeField]
	    ScrollRect _outputsScrollRect;

        [Header("Outputs Sorting")]
        [SerializeField]
	    SortButton _sortNameButton;
        [SerializeField]
	    SortButton _sortDateButton;
	    
        [Header("Default Load Options")]
        [SerializeField]
        GameObject _loadDefaultButton;
        [SerializeField]
        FileSelectBlockingPanel _loadDefaultBlockingPanel;

        BaseSelectModelViewModel _linkedSelectModelPanel;
        /// <summary>
        /// Pool of output buttons. Its index order matches the display order, and it only grows.
        /// </summary>
        List<OutputDisplayButton> _instantiatedOutputDisplayButtons = new List<OutputDisplayButton>();
        CADFile _currentCADFile;
        Output[] _modelOutputFiles;
        /// <summary>
        /// Descending date is the starting sort, and Initialise sets it again before syncing the
        /// button visuals.
        /// </summary>
        SortType _currentSortType = SortType.DateDes;
        bool _hasInitialised;

        public void Initialise(BaseSelectModelViewModel selectModelPanel)
        {
            // Later calls are ignored, so the first linked panel and the chosen sort order survive
            // reopening.
            if (!_hasInitialised)
            {
                _linkedSelectModelPanel = selectModelPanel;
                _currentSortType = SortType.DateDes;
                SetSortButtonStates();
                _hasInitialised = true;
            }
        }
        
        public void Display(CADFile file)
	    {
	      	_currentCADFile = file;
        
            _modelNameText.text = file.Name;
            _modelSizeText.text = file.FileSize.ToSizeString();
            _modelDateText.text = file.ModifiedDate.ToDateTimeText();
            _modelThumbnail.sprite = file.ImageSprite;
            // Only outputs the helper marks as user-selectable are listed, not every output of the
            // file.
            _modelOutputFiles = AdditionalFileHelper.GetUserSelectableOutputs(file.Outputs);
            
            UpdateOutputListingSort();

            _loadDefaultButton.SetActive(true);
            
            // If this file is already loaded as scenery, default loading is blocked with a message
            // while the output list stays usable.
            var alreadyLoaded = BaseComponentManagerBase.Instance.IsSceneryAlreadyLoaded(file.Id);
            _loadDefaultBlockingPanel.SetPanelActiveState(alreadyLoaded, "Loaded as Scenery");

            this.gameObject.SetActive(true);
        }

        public void Hide()
        {
	        this.gameObject.SetActive(false);
	        
		    // Clearing the references means a Display call is needed before the load buttons can
		    // act again.
		    _currentCADFile = null;
	        _modelOutputFiles = null;

            _modelNameText.text = "";
            _modelSizeText.text = "";
            _modelDateText.text = "";
        }

        public void OnCloseButtonPressed()
        {
            Hide();
        }

        public void OnLoadDefaultPressed()
        {
            // A null output asks the linked panel to load the CAD file itself rather than one of
            // its outputs.
            _linkedSelectModelPanel.LoadModel(_currentCADFile, null);
            Hide();
        }

        public void OnOutputSelected(Output output, CADFile file)
        {
            _linkedSelectModelPanel.LoadModelOutput(output, file);
            Hide();
        }

        public void OnSortNameButtonPressed()
        {
            // Pressing a sort button flips its own direction and deselects the other one. The
            // button's resulting SortDescending state then picks the descending or ascending sort
            // type.
            _sortNameButton.OnSortButtonPressed();
            _sortDateButton.SetButtonUnselected();
            _currentSortType = _sortNameButton.SortDescending ? SortType.NameDes : SortType.NameAsc;
            UpdateOutputListingSort();
        }
        
	    public void OnSortDateButtonPressed()
        {
            _sortDateButton.OnSortButtonPressed();
            _sortNameButton.SetButtonUnselected();
            _currentSortType = _sortDateButton.SortDescending ? SortType.DateDes : SortType.DateAsc; 
            UpdateOutputListingSort();
        }
        
        void UpdateAdditionalFileListing()
        {
            if (_instantiatedOutputDisplayButtons == null)
            {
                _instantiatedOutputDisplayButtons = new List<OutputDisplayButton>();
            }
            
            int labelIndex = 0;

            foreach (var outputFile in _modelOutputFiles)
            {
                // Every output gets its parent CAD file's modified date, so every row shows the
                // file's date.
                outputFile.ModifiedDate = _currentCADFile.ModifiedDate;
                // Button slots are requested as 0, 1, 2 and so on, which is what lets
                // PrepareAdditionalOutputDisplayButton grow the pool one slot at a time.
                var labelButton = PrepareAdditionalOutputDisplayButton(labelIndex);
                labelButton.DisplayOutput(outputFile, _currentCADFile);
                labelIndex++;
            }
            
            // Hides the pooled buttons past the last output, working back from the end. With 5
            // buttons and 3 outputs, indices 4 and 3 are hidden and 0 to 2 stay in use.
            if (_modelOutputFiles.Length < _instantiatedOutputDisplayButtons.Count)
            {
                for (int index = _instantiatedOutputDisplayButtons.Count - 1; index > _modelOutputFiles.Length - 1; index--)
                {
                    _instantiatedOutputDisplayButtons[index].HideAndUnlink();
                }
            }

            // labelIndex counts the outputs shown, so the empty message appears only when there
            // are none.
            _noOutputsMessage.SetActive(labelIndex < 1);
        }

	    OutputDisplayButton PrepareAdditionalOutputDisplayButton(int count)
        {
            OutputDisplayButton outputDisplayButton;
            
            //Instantiate a new button if we don't have one
            if (count + 1 > _instantiatedOutputDisplayButtons.Count)
            {
                outputDisplayButton = GameObject.Instantiate(_outputSelectButtonPrefab, _outputButtonContainer).GetComponent<OutputDisplayButton>();
                // New buttons are linked back to this overlay so their clicks reach
                // OnOutputSelected.
                outputDisplayButton.Initialise(this);
                _instantiatedOutputDisplayButtons.Add(outputDisplayButton);
            }
            else //Use the cached button
            {
                outputDisplayButton = _instantiatedOutputDisplayButtons[count];
            }

            return outputDisplayButton;
        }
        
        void UpdateOutputListingSort()
        {
	        if (_modelOutputFiles != null)
	        {
		        // Sorts the shared array in place, so its order persists until the next sort or
		        // Display.
		        Array.Sort(_modelOutputFiles, new AdditionalFileSorter(_currentSortType));
	        }

            ResetAdditionalFileScrollBar();
            UpdateAdditionalFileListing();
        }
	    
        void ResetAdditionalFileScrollBar()
        {
            // 1.0 is the top of a vertical ScrollRect, so every re-sort starts the list from its
            // first entry.
            _outputsScrollRect.verticalNormalizedPosition = 1.0f;
        }

	    void SetSortButtonStates()
	    {
	    		    	
		    	// Both buttons are cleared first, so only the one matching the current sort type
		    	// ends up selected, with its direction set from the sort type.
		    	_sortNameButton.SetButtonUnselected();
		        _sortDateButton.SetButtonUnselected();
		        
    		    switch(_currentSortType)
    		    {
    		        case SortType.NameAsc:
    		            _sortNameButton.SetInitialSelectedSortButton(false);
    		            break;
    		        case SortType.NameDes:
    		            _sortNameButton.SetInitialSelectedSortButton(true);
    		            break;
    		        case SortType.DateAsc:
    		             _sortDateButton.SetInitialSelectedSortButton(false);
    		            break;
    		        case SortType.DateDes:
    		            _sortDateButton.SetInitialSelectedSortButton(true);
    		            break;
    		        default:
    		            Debug.LogError("Unsupported sort type");
    		            break;
    		       
    		    }
	    }
    }
}
