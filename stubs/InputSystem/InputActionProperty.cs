// Stand-in for the Input System's UnityEngine.InputSystem.InputActionProperty (an action held directly, or
// through a reference to an action in an asset) and InputActionReference.
using System;

namespace UnityEngine.InputSystem
{
    [Serializable]
    public struct InputActionProperty
    {
        [SerializeField] bool m_UseReference;
        [SerializeField] InputAction m_Action;
        [SerializeField] InputActionReference m_Reference;

        public InputActionProperty(InputAction action)
        {
            m_UseReference = false;
            m_Action = action;
            m_Reference = null;
        }

        /// <summary>The referenced action when the property uses a reference, else the action it holds.</summary>
        public InputAction action => m_UseReference ? (m_Reference != null ? m_Reference.action : null) : m_Action;
        public InputActionReference reference => m_UseReference ? m_Reference : null;
    }

    public class InputActionReference : ScriptableObject
    {
        [SerializeField] InputAction m_Action;

        public InputAction action => m_Action;

        public void Set(InputAction action)
        {
            m_Action = action;
            name = action?.name ?? "";
        }

        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.Set(action);
            return reference;
        }
    }
}
