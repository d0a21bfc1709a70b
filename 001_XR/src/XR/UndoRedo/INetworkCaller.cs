using XR.MultiUserClient;

namespace XR.UndoRedo
{
    /// <summary>
    /// Enables network calls using IUndoActionListener methods and values, using a interface referenece for calls
    /// for the current state of the system using the settings set in undo/redo actions
    /// </summary>
    public interface INetworkCaller
    {
        /// <summary>
        /// The action sends itself by calling the matching method on the listener.
        /// </summary>
        void NetworkUndoAction(IUndoActionListener undoActionListener);
    }
}
