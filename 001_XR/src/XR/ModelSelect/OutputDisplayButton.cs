/*
 * One row in the output list of LayoutSelectOutput, showing a single output of a CAD file. When
 * filled, it wraps the output in its own CADFile and blocks the row when the output cannot be
 * loaded. Clicks are sent to the overlay linked by Initialise.
 */
using TMPro;
using UnityEngine;
using XR.External;
using XR.General;
using XR.ProductionLayout;

namespace XR.ModelSelect
{
    public class OutputDisplayButton : MonoBehaviour
    {
    	[SerializeField]
    	TextMeshProUGUI _displayName;
	    [SerializeField]
	    FileSelectBlockingPanel _blockingPanel;

        Output _linkedOutputFile;
        CADFile _linkedCADFile;
        LayoutSelectOutput _linkedSelectOverlay;
       
        public void Initialise(LayoutSelectOutput selectOverlay)
        {
            _linkedSelectOverlay = selectOverlay;
        }

        public void DisplayOutput(Output linkedOutputFile, CADFile linkedCADFile)
        {
            gameObject.SetActive(true);

            // Rows are reused from a pool, so any block left from a previous output is cleared
            // first.
            if (_blockingPanel != null)
            {
                _blockingPanel.SetPanelActiveState(false, "");    
            }
            
            _displayName.text = linkedOutputFile.Name;
            
            _linkedOutputFile = linkedOutputFile;
            // The wrapper takes the output's id, name, date and size but the parent file's
            // renderer recommendations, and keeps the parent as a reference. The output then
            // points back to this wrapper.
            _linkedCADFile = new CADFile(_linkedOutputFile.Id, _linkedOutputFile.Name, _linkedOutputFile.ModifiedDate, _linkedOutputFile.FileSize, linkedCADFile.RendererRecommendations, linkedCADFile);
            _linkedOutputFile.AssociatedCADFile = _linkedCADFile;

            var alreadyLoaded = BaseComponentManagerBase.Instance.IsSceneryAlreadyLoaded(_linkedOutputFile.Id);
            if (alreadyLoaded)
            {
                _blockingPanel.SetPanelActiveState(alreadyLoaded, "Loaded as Scenery");
            }
            else if(WebClientManager.Instance.IsEnabled == false 
                && Managers.Get<FileCacheManager>().GetCachedStatus(ManageCache.CachedFileType.Output, _linkedOutputFile.Id) == false)
            {
                _blockingPanel.SetPanelActiveState(true, "Not available in Cache");
            }
        }

        public void HideAndUnlink()
        {
            _linkedOutputFile = null;
            _linkedCADFile = null;
            
            _displayName.text = "";
            gameObject.SetActive(false);
        }

        public void OnOutputSelectedClicked()
        {
            // Sends the wrapper CADFile built in DisplayOutput, not the parent file passed in.
            _linkedSelectOverlay.OnOutputSelected(_linkedOutputFile, _linkedCADFile);
        }
    }
}
