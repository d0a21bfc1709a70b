/*
 * Model selection panel that switches the interaction menu into model-select mode before showing,
 * except in the libraries view. When a model finishes loading, its listing entry is refreshed by
 * id.
 */
using TMPro;
using UnityEngine;
using Solrelia.InteractionMenu;
using Solrelia.OpenXR;
using Solrelia.PointClouds;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using XR.External;
using XR.ManageCache;
using Debug = UnityEngine.Debug;

namespace XR.ModelSelect
{
    public class SelectModelViewModel : BaseSelectModelViewModel, IModelSelection
    {
        public override void Show()
        {
            if (_dataViewMode != EDataViewMode.Libraries)
            {
                InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.SelectModel);
            }
            base.Show();
        }

        /// <summary>
        /// Declared with new, so a call made through a base-class reference runs the base version
        /// instead of this one.
        /// </summary>
        public new void SelectedModelLoaded(CADFile loadedFile)
        {
            UpdateIndividualCADFile(loadedFile.Id);
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void EnableMenu()
        {
        }
    }
}
