/*
 * Drives a question dialog with up to three buttons. Show fills in the question text, shows only
 * the buttons whose flags are set, stores the callbacks and activates the object. Each button
 * handler closes the dialog and then runs its stored callback.
 */
using System;
using TMPro;
using UnityEngine;
using XR.UI;
using XR.Utility;

namespace XR.ProductionLayout
{
    public class BaseQuestionDialogViewModel : MonoBehaviour
    {
        [SerializeField] private TMP_Text questionText;
        [SerializeField] private GameObject yesButton;
        [SerializeField] private GameObject noButton;
        [SerializeField] private GameObject cancelButton;
        [SerializeField] private TMP_Text _titleText;
        private Action _yesCallback;
        private Action _noCallback;
        private Action _cancelCallback;

        public virtual void Show(string question, EDialogButtons buttons, Action yesCallback, Action noCallback = null, Action cancelCallback = null)
        {
            questionText.text = question;

            yesButton.SetActive(buttons.HasFlag(EDialogButtons.Yes));
            noButton.SetActive(buttons.HasFlag(EDialogButtons.No));
            cancelButton.SetActive(buttons.HasFlag(EDialogButtons.Cancel));

            // Each Show replaces all three callbacks. Omitted callbacks become null, and their
            // buttons then only close the dialog.
            _yesCallback = yesCallback;
            _noCallback = noCallback;
            _cancelCallback = cancelCallback;
            
            gameObject.EnsureActive();
        }

        public void Yes()
        {
            // The dialog is closed before the callback runs, so it is closed even if the callback
            // throws.
            gameObject.DeactivateParentHierarchy();
            _yesCallback?.Invoke();
        }

        public void No()
        {
            gameObject.DeactivateParentHierarchy();
            _noCallback?.Invoke();
        }

        public void Cancel()
        {
            gameObject.DeactivateParentHierarchy();
            _cancelCallback?.Invoke();
        }
        public void SetTitleText(string text)
        {
            if(_titleText != null)
            {
                _titleText.text = text;
            }
            else
            {
                // Without a title field, the title is added as the first line of the question
                // text. Call this after Show, because Show overwrites the question text.
                questionText.text = text + "\n" + questionText.text;
            }

        }
    }
}
