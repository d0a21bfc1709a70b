using TMPro;
using UnityEngine;

namespace XR.Credits
{
    /// <summary>
    /// Shows one library credit: its name, copyright, licence name and text, and a link button that
    /// opens the library's address when it has one.
    /// </summary>
    public class LibraryCreditDisplayElementBase : MonoBehaviour
    {
        [SerializeField]
        TextMeshProUGUI _libraryNameText = null;
        [SerializeField]
        TextMeshProUGUI _copyrightText = null;
        [SerializeField]
        TextMeshProUGUI _licenseNameText = null;
        [SerializeField]
        TextMeshProUGUI _licenseText = null;
        [SerializeField]
        GameObject _openLinkButton = null;

        LibraryCredit _linkedCredit;

        public LibraryCredit LinkedCredit => _linkedCredit;

        public virtual void SetLinkedCredit(LibraryCredit creditObject)
        {
            _linkedCredit = creditObject;

            SetText(_libraryNameText, creditObject.LibraryName);
            SetText(_copyrightText, creditObject.Copyright);
            SetText(_licenseNameText, creditObject.LicenseName);
            SetText(_licenseText, creditObject.LicenseText);

            if (_openLinkButton != null)
            {
                _openLinkButton.SetActive(creditObject.HasURL);
            }

            gameObject.name = creditObject.LibraryName;
        }

        /// <summary>
        /// Called by the link button.
        /// </summary>
        public void OnOpenLinkButtonPressed()
        {
            if (_linkedCredit != null && _linkedCredit.HasURL)
            {
                Application.OpenURL(_linkedCredit.URL);
            }
        }

        static void SetText(TextMeshProUGUI textField, string value)
        {
            if (textField == null)
            {
                return;
            }

            // Empty values hide their line instead of leaving a gap.
            textField.text = value;
            textField.gameObject.SetActive(!string.IsNullOrEmpty(value));
        }
    }
}
