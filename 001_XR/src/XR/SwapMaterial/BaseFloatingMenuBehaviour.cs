/*
 * Hides a floating menu's child objects while a subclass reports that the menu is being positioned
 * or following, and brings back only the ones that were visible before. Start caches the direct
 * children once. Update then checks IsPositioningOrFollowing every frame and records what it
 * switched off in _state, one bit per child index. PinMenu enables or disables the move scripts.
 * While the menu is pinned, Update does nothing, so children hidden at that moment stay hidden
 * until it is unpinned and movement has stopped.
 */
using UnityEngine;

namespace XR.SwapMaterial
{
    public abstract class BaseFloatingMenuBehaviour : MonoBehaviour
    {
        [SerializeField]
        private Behaviour[] moveScripts;

        protected abstract bool IsPositioningOrFollowing { get; }
        
        private GameObject[] _children;
        private bool _isTempRemoved;
        
        private bool _isPinned;
        
        // This is to activate and deactivate icons when the menu is
        // in the state of moving.
        private int _state;
        
        /// <summary>
        /// Returns false and changes nothing when the requested state equals the current one.
        /// Otherwise it stores the state, sets every move script's enabled to the opposite of
        /// isPinned, and returns true.
        /// </summary>
        public bool PinMenu(bool isPinned)
        {
            if (_isPinned == isPinned)
            {
                return false;
            }

            _isPinned = isPinned;
            
            for (var i = moveScripts.Length - 1; i >=0 ; i--)
            {
                moveScripts[i].enabled = !isPinned;
            }
                       
            return true;
        }
        
        protected virtual void Start()
        {
            // Children are captured once here, so children added to or removed from the transform
            // later are not covered by the hide and restore mask.
            _children = new GameObject[transform.childCount];
            for (var i = 0; i < _children.Length; i++)
            {
                _children[i] = transform.GetChild(i).gameObject;
            }

            _isTempRemoved = false;
        }

        private void Update()
        {
            if (_isPinned)
            {
                return;
            }
            
            if (IsPositioningOrFollowing)
            {
                // The guard makes hiding run only on the first moving frame. A second pass would
                // find every child inactive and reset _state to 0, so nothing would be restored.
                if (_isTempRemoved) return;

                _state = 0;
                for (var i = 0; i < _children.Length; i++)
                {
                    if (_children[i].activeInHierarchy)
                    {
                        _children[i].SetActive(false);
                        // Example: if children 0 and 2 were active, _state ends as binary 101,
                        // which is 5.
                        _state |= 1 << i;
                    }
                }

                _isTempRemoved = true;
                
            }
            else if (_isTempRemoved)
            {
                _isTempRemoved = false;
                
                for (var i = 0; i < _children.Length; i++)
                {
                    // Only children whose bit is set are reactivated, so a child that was already
                    // inactive before the move stays inactive.
                    if ((_state & 1 << i) > 0)
                    {
                        _children[i].SetActive(true);
                    }
                }
            }
        }
    }
}
