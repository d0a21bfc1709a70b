/*
 * Singleton that shows or hides the author menu. Hiding it also closes the media panel when one is
 * assigned; showing it leaves the media panel alone.
 */
using UnityEngine;

namespace Tallafen.Guides.UI
{
    public class AuthorMenuManager : MonoBehaviour
    {
        public static AuthorMenuManager Instance { get; private set; }

        [SerializeField] private AuthorMenu _authorMenu;

        [SerializeField] private GameObject _mediaPanel;

        public void SetAuthorMenuActive(bool active)
        {
            _authorMenu.gameObject.SetActive(active);

            if (!active && _mediaPanel)
            {
                _mediaPanel.SetActive(false);
            }
        }

        private void Awake()
        {
            Instance = this;
        }
    }
}
