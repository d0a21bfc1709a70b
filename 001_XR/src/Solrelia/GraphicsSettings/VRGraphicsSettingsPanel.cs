/*
 * A VR graphics settings panel that adds a serialised Android settings interface asset, while its
 * CreateUI override simply calls the base panel's CreateUI.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using TMPro;
using Solrelia.UI;
using XR.General;

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Represents the data and behaviours utilised for a GraphicsSettingsPanel
    /// </summary>
    public class VRGraphicsSettingsPanel : GraphicsSettingsPanel
    {
        #region Editor Exposed Variables
        [Header("Android Graphics Settings Interface")]
        [SerializeField]
        private GraphicsSettingsInterface _androidSettingsInterface;
        #endregion
        
        #region Public Functions
        protected override void CreateUI()
        {
            base.CreateUI();
        }
        
        #endregion
    }
}
