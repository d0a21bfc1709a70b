/*
 * Passes provider names and an index callback to a paged selection list and shows the panel; the
 * back button hides the panel again.
 */
using System;
using UnityEngine;

namespace ActiveDirectory
{
    public class ActiveDirectoryProviderSelectionPanel: MonoBehaviour
    {
        [SerializeField] private PagedSelectionBehaviour _adProvidersPagedBehaviour;
        
        public void DisplaySelection(string[] providerNames, Action<int> buttonCallback)
        {
            _adProvidersPagedBehaviour.SetItems(providerNames, buttonCallback);
            SetActive(true);
        }

        public void OnADSelectionPanelBackButtonPressed()
        {
            SetActive(false);
        }

        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }
    }
}
