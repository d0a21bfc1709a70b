using UnityEngine;
using XR.Utility;

namespace XR.MultiUserClient
{
    /// <summary>
    /// Shows if a user wants to save the sesssion when they disconnect from an ongoing session.
    /// </summary>
    public class SaveSessionViewModel : MonoBehaviour
    {
        public bool HasAnswer { get; private set; }
        public bool IsSaved { get; private set; }

        /// <summary>
        /// Clears the previous answer so callers polling HasAnswer wait for a new choice.
        /// </summary>
        public void Show()
        {
            HasAnswer = false;
            IsSaved = false;
            
            gameObject.EnsureActive();
        }

        public void SaveSession()
        {
            // IsSaved is set before HasAnswer so a poller never sees an answer without its value.
            IsSaved = true;
            HasAnswer = true;

            gameObject.DeactivateParentHierarchy();
        }
        public void DoNotSaveSession()
        {
            HasAnswer = true;
            gameObject.DeactivateParentHierarchy();
        }
        
    }
}
