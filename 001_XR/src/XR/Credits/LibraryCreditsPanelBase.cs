using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace XR.Credits
{
    /// <summary>
    /// Builds the credit entries once, from the serialized LibraryCredit list, on Awake or on the
    /// first Show. Show activates the panel, stores an optional close callback and rebuilds the
    /// layout over two frames. Closing deactivates the panel and then runs that callback.
    /// </summary>
    public class LibraryCreditsPanelBase : MonoBehaviour
    {
        [SerializeField]
        LibraryCreditDisplayElement _displayElementPrefab = null;
        [SerializeField]
        Transform _displayElementsParent = null;
        [SerializeField]
        List<LibraryCredit> _creditObjects = null;

        /// <summary>
        /// Holds every entry created, in creation order; the subclass iterates it to update
        /// visibility.
        /// </summary>
        protected readonly List<LibraryCreditDisplayElement> _instantiatedCreditDisplays = new();
        System.Action _onCloseAction = null;
        bool _hasInitialised = false;

        public void Awake()
        {
            Initialise();
        }

        public void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            // Clears any children already under the parent before the list is built.
            foreach (Transform child in _displayElementsParent)
            {
                Destroy(child.gameObject);
            }
            PrepareCreditsDisplay();

            _hasInitialised = true;
        }

        public void Show()
        {
            Initialise();
            // The plain overload clears any stored callback, so a callback from an earlier Show is
            // not run on close.
            _onCloseAction = null;

            gameObject.SetActive(true);
            StartCoroutine(UpdateInterfaceAfterFrame());
        }
        public void Show(System.Action onCloseAction)
        {
            Initialise();
            _onCloseAction = onCloseAction;

            // The panel is activated before the coroutine starts, because an inactive object
            // cannot run coroutines.
            gameObject.SetActive(true);
            StartCoroutine(UpdateInterfaceAfterFrame());
        }

        protected virtual void PrepareCreditsDisplay(System.Action<LibraryCreditDisplayElement> optionalCreditDisplayAction = null)
        {
            foreach(var credit in _creditObjects)
            {
                var element = Instantiate(_displayElementPrefab, _displayElementsParent);
                element.SetLinkedCredit(credit);
                // The optional action runs after the credit is linked and before the entry is
                // added to the list.
                optionalCreditDisplayAction?.Invoke(element);

                _instantiatedCreditDisplays.Add(element);
            }
        }

        public void OnCloseButtonPressed()
        {
            gameObject.SetActive(false);

            // The callback runs after the panel is deactivated.
            _onCloseAction?.Invoke();
        }

        protected virtual IEnumerator UpdateInterfaceAfterFrame()
        {
            int repeat = 2;
            for (int i = 0; i < repeat; i++)
            {
                yield return new WaitForEndOfFrame();
                LayoutRebuilder.ForceRebuildLayoutImmediate(_displayElementsParent as RectTransform);
            }
        }
    }
}
