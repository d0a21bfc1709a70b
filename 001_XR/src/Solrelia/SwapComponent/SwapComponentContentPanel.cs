/*
 * Builds one entry for each alternative CAD file of the selected part that is also in the cached
 * set, and keeps two parallel lists of entries and their CAD files with matching indices. Either
 * setter can run first: new cached files rebuild the list for the part already selected, and
 * selecting a part clears and rebuilds it. Pressing an entry passes the part and the alternative
 * to the swap manager. Entry outlines are worked out again afterwards, and again when the blocking
 * panel is hidden, by comparing CAD file ids.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.ProductionLayout;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Lists the alternative models linked to the selected part's CAD file (those available in the
    /// file cache), swaps the part for the one pressed, marks the alternative now shown, and covers
    /// the list while an alternative is loading.
    /// </summary>
    public class SwapComponentContentPanel : MonoBehaviour
    {
        [SerializeField]
        private Transform _entriesContentArea = null;
        [SerializeField]
        private SwapComponentAlternativeModelEntry _alternativeModelEntryPrefab = null;
        [SerializeField]
        private GameObject _noAlternativesPanel = null;
        [SerializeField]
        private GameObject _blockingProgressPanel = null;

        private SwapComponentManager _swapComponentManager;
        /// <summary>
        /// Cached files keyed by id; an alternative is listed only if its id is found here, and a
        /// later file with a duplicate id replaces the earlier one.
        /// </summary>
        private readonly Dictionary<System.Guid, CADFile> _availableCADFiles = new Dictionary<System.Guid, CADFile>();
        private readonly List<SwapComponentAlternativeModelEntry> _entries = new List<SwapComponentAlternativeModelEntry>();
        /// <summary>
        /// Holds each entry's CAD file at the same index as _entries; RefreshLoadedAlternative
        /// reads both lists with one index, so they must be added to and cleared together.
        /// </summary>
        private readonly List<CADFile> _entryCADFiles = new List<CADFile>();
        private ComponentInstance _selectedComponent;

        public void SetSwapComponentManager(SwapComponentManager swapComponentManager)
        {
            _swapComponentManager = swapComponentManager;
        }

        /// <summary>
        /// The models that can be loaded, from the file cache; alternatives outside it are not listed.
        /// </summary>
        public void SetCADFiles(CADFile[] cadFiles)
        {
            _availableCADFiles.Clear();
            // Null clears the cache but returns before the rebuild below, so entries already shown
            // remain until a part is selected again.
            if (cadFiles == null) return;

            foreach (var cadFile in cadFiles)
            {
                if (cadFile != null)
                {
                    _availableCADFiles[cadFile.Id] = cadFile;
                }
            }

            if (_selectedComponent != null)
            {
                // Rebuilds the entries for the same part against the new cache.
                SetSelectedComponent(_selectedComponent);
            }
        }

        public void SetSelectedComponent(ComponentInstance componentInstance)
        {
            ClearEntries();
            _selectedComponent = componentInstance;

            if (componentInstance != null && componentInstance.CadFile != null && componentInstance.CadFile.AlternativeCADFiles != null)
            {
                foreach (var alternative in componentInstance.CadFile.AlternativeCADFiles)
                {
                    // Uncached alternatives are skipped, so the index passed below counts only
                    // listed entries: with alternatives A, B and C and only A and C cached, C gets
                    // index 1.
                    if (alternative == null || !_availableCADFiles.TryGetValue(alternative.Id, out var cadFile)) continue;

                    var entry = Instantiate(_alternativeModelEntryPrefab, _entriesContentArea);
                    entry.SetAlternativeModelProperties(cadFile, _entries.Count, OnAlternativeSelected);
                    _entries.Add(entry);
                    _entryCADFiles.Add(cadFile);
                }
            }

            // The no-alternatives panel shows only when a part is selected and none of its
            // alternatives is cached; with no part it stays hidden.
            if (_noAlternativesPanel != null) _noAlternativesPanel.SetActive(componentInstance != null && _entries.Count == 0);
            RefreshLoadedAlternative();
        }

        public void ClearPanel()
        {
            ClearEntries();
            _selectedComponent = null;
            if (_noAlternativesPanel != null) _noAlternativesPanel.SetActive(false);
        }

        public void SetBlockingProgressPanelState(bool isBlocking)
        {
            if (_blockingProgressPanel != null) _blockingProgressPanel.SetActive(isBlocking);

            if (!isBlocking)
            {
                RefreshLoadedAlternative();
            }
        }

        /// <summary>
        /// Marks the entry of the alternative the selected part shows now, or none for the original.
        /// </summary>
        public void RefreshLoadedAlternative()
        {
            var current = _selectedComponent != null && _selectedComponent.OriginalComponentModel != null
                ? _selectedComponent.OriginalComponentModel.CurrentAlternativeComponentModel
                : null;

            for (int i = 0; i < _entries.Count; i++)
            {
                // An entry is outlined when its CAD file id equals the id of the alternative the
                // part currently shows; while the original is shown, no entry is outlined.
                bool loaded = current != null && current.AlternativeModelCADFile != null && current.AlternativeModelCADFile.Id == _entryCADFiles[i].Id;
                _entries[i].SetOutlineGraphicVisibility(loaded);
            }
        }

        private void OnAlternativeSelected(CADFile alternativeModel, int index)
        {
            if (_swapComponentManager == null || _selectedComponent == null) return;

            // The refresh right after this call reads the current alternative at once;
            // SetBlockingProgressPanelState(false) refreshes again when the covered load ends.
            _swapComponentManager.AlternativeModelSwapSelected(_selectedComponent, alternativeModel, true, out _);
            RefreshLoadedAlternative();
        }

        private void ClearEntries()
        {
            foreach (var entry in _entries)
            {
                if (entry != null)
                {
                    // Destroy removes the objects at the end of the frame, but the lists are
                    // cleared now so that new entries start again at index 0.
                    Destroy(entry.gameObject);
                }
            }
            _entries.Clear();
            _entryCADFiles.Clear();
        }
    }
}
