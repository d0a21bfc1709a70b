using UnityEngine;

namespace XR.Credits
{
    /// <summary>
    /// One third-party library the program uses, with the licence it is used under, as listed in
    /// the credits panel.
    /// </summary>
    [CreateAssetMenu(fileName = "LibraryCredit", menuName = "XR/Library Credit")]
    public class LibraryCredit : ScriptableObject
    {
        [SerializeField]
        string _libraryName = string.Empty;
        [SerializeField]
        string _copyright = string.Empty;
        [SerializeField]
        string _licenseName = string.Empty;
        [SerializeField]
        [TextArea(3, 20)]
        string _licenseText = string.Empty;
        [SerializeField]
        string _url = string.Empty;

        public string LibraryName => _libraryName;
        public string Copyright => _copyright;
        public string LicenseName => _licenseName;
        public string LicenseText => _licenseText;
        public string URL => _url;
        public bool HasURL => !string.IsNullOrEmpty(_url);
    }
}
