using UnityEngine;

namespace XR.MultiUserClient
{
    /// <summary>
    /// Applies product structure updates (such as outline state and colour changes).
    /// </summary>
    public interface IProductStructureActionListener
    {
        /// <summary>
        /// The handler must be set before product structure calls can be forwarded.
        /// </summary>
        void SetActionHandler(IProductStructureActionHandler handler);
        void SetOutlineState(int instanceId, string path, bool visibility);
        /// <summary>
        /// Takes a parsed Color, whereas the handler passes the colour as a string.
        /// </summary>
        void SetOutlineColour(int instanceId, string path, Color colour);
        /// <summary>
        /// Drops every outline change held for the given instance.
        /// </summary>
        void RemoveOutlineChanges(int instanceId);
    }
}
