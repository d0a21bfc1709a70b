/*
 * Supplies the base selection panel's question prompt by passing the text, button set and
 * yes-callback to a question dialog view model assigned in the Inspector.
 */
using System;
using UnityEngine;
using XR.ProductionLayout;
using XR.UI;
using XR.Utility;

namespace XR.ManageCache
{
    public class CacheSelectionPanel : BaseCacheSelectionPanel 
    {
        [SerializeField] private QuestionDialogViewModel _questionDialogVM = null;

        protected override void ShowQuestion(string question, EDialogButtons buttons, Action yesCallback)
        {
            _questionDialogVM.Show(question, buttons, yesCallback);
        }
    }
}
