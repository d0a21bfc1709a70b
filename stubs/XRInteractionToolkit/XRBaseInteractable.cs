// Stand-in for XR Interaction Toolkit's UnityEngine.XR.Interaction.Toolkit.Interactables.XRBaseInteractable:
// an object interactors can point at, known by its colliders (those set on it, else all colliders on it and
// its children, gathered when it wakes, as XRI does).
using System.Collections.Generic;

namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    public abstract class XRBaseInteractable : MonoBehaviour
    {
        [SerializeField] List<Collider> m_Colliders = new List<Collider>();

        protected virtual void Awake()
        {
            m_Colliders.RemoveAll(c => c == null);
            if (m_Colliders.Count == 0) GetComponentsInChildren(m_Colliders);
        }
    }
}
