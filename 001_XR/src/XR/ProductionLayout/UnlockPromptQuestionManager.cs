using TMPro;
using Solrelia.PathAnalysis;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Carries all the logic for displaying and then removing the unlocked component/component group question.
    /// </summary>
    public class UnlockPromptQuestionManager : BaseUnlockPromptQuestionManager
    {   
        [Header("Camera View Follower")]
        
        [SerializeField] private CameraViewFollowerBehaviour _cameraViewFollowerPanel;

        protected override void ShowPrompt()
        {
            // The panel is placed before it becomes visible, so it appears in its initial
            // position.
            _cameraViewFollowerPanel.SetInitialPosition();
            
            base.ShowPrompt();
        }
    }
}
