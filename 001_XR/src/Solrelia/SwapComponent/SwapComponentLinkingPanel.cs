/*
 * Builds a linking entry for every cached CAD file except the selected part's own, and passes
 * whether each file is already an alternate of the part's file. Toggling an entry adds or removes
 * that link on the part's CAD file. It then reselects the part in the content panel so that
 * panel's alternatives list matches. As in the content panel, new cached files rebuild the list
 * for the part already selected.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.ProductionLayout;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Lists the models in the file cache so the user can link or unlink each as an alternative of
    /// the selected part's CAD file; the content panel's list follows the links.
    /// </summary>
    public class SwapComponentLinkingPanel : MonoBehaviour
    {
        [SerializeField]
        private Transform _entriesContentArea = null;
        [SerializeField]
        private SwapComponentAlternativeModelLinkingEntry _linkingEntryPrefab = null;
        [SerializeField]
        private SwapComponentContentPanel _swapComponentContentPanel = null;

        private CADFile[] _cadFiles = new CADFile[0];
        private readonly List<SwapComponentAlternativeModelLinkingEntry> _entries = new List<SwapComponentAlternativeModelLinkingEntry>();
        private ComponentInstance _selectedComponent;

        public void SetCADFiles(CADFile[] cadFiles)
        {
            // Null becomes an empty array, so the loop in SetSelectedComponent never iterates over
            // null.
            _cadFiles = cadFiles ?? new CADFile[0];

            if (_selectedComponent != null)
            {
                SetSelectedComponent(_selectedComponent);
            }
        }

        public void SetSelectedComponent(ComponentInstance componentInstance)
        {
            ClearEntries();
            _selectedComponent = componentInstance;

            // With no part or no CAD file, the list stays empty after clearing.
            if (componentInstance == null || componentInstance.CadFile == null) return;

            CADFile originalCADFile = componentInstance.CadFile;
            foreach (var cadFile in _cadFiles)
            {
                // A model is never its own alternative.
                if (cadFile == null || cadFile.Id == originalCADFile.Id) continue;

                var entry = Instantiate(_linkingEntryPrefab, _entriesContentArea);
                // The last argument is the current link state from AlternateCADFile, which sets
                // how the entry first appears.
                entry.SetAlternativeModelLinkingProperties(cadFile, OnAlternativeLinkingSelected, originalCADFile.AlternateCADFile(cadFile));
                _entries.Add(entry);
            }
        }

        public void ClearPanel()
        {
            ClearEntries();
            _selectedComponent = null;
        }

        private void OnAlternativeLinkingSelected(CADFile cadFile, bool linked)
        {
            // A callback that arrives after ClearPanel finds no part and does nothing.
            if (_selectedComponent == null || _selectedComponent.CadFile == null) return;

            if (linked)
            {
                _selectedComponent.CadFile.AddAlternateCADFile(cadFile, true);
            }
            else
            {
                _selectedComponent.CadFile.RemoveAlternateCADFile(cadFile, true);
            }

            if (_swapComponentContentPanel != null)
            {
                // A full reselect is needed because the content panel builds its entries only from
                // the links present when the part is selected.
                _swapComponentContentPanel.SetSelectedComponent(_selectedComponent);
            }
        }

        private void ClearEntries()
        {
            foreach (var entry in _entries)
            {
                if (entry != null)
                {
                    Destroy(entry.gameObject);
                }
            }
            // Cleared now; the destroyed objects disappear at the end of the frame.
            _entries.Clear();
        }
    }
}
