/*
 * Shows the base question dialog, then fires an inspector-assigned event so other objects can
 * react each time a question appears.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using XR.UI;

namespace XR.ProductionLayout
{
    public class QuestionDialogViewModel : BaseQuestionDialogViewModel
    {
        [SerializeField]
        private UnityEvent _panelShowCallback;

        public override void Show(string question, EDialogButtons buttons, Action yesCallback,
            Action noCallback = null, Action cancelCallback = null)
        {
            base.Show(question,buttons,yesCallback,noCallback,cancelCallback);
            _panelShowCallback?.Invoke();
        }
    }
}
