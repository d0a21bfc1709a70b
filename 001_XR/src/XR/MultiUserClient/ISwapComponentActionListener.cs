namespace XR.MultiUserClient
{
    /// <summary>
    /// Applies swap changes to the local experience for components.
    /// </summary>
    public interface ISwapComponentActionListener
    {
        /// <summary>
        /// The handler must be set before swap calls can be forwarded.
        /// </summary>
        void SetActionHandler(ISwapComponentActionHandler handler);
        void LoadAlternativeModel(int instanceID, int alternativeIndex, string alternativeGUID);
        void ResetToOriginal(int instanceID);
        void RemoveModel(int instanceeID);
        /// <summary>
        /// Segments carry their index and total so the XML can be rebuilt even if they arrive out
        /// of order.
        /// </summary>
        void SetConfigurationXMLString(int totalSegments, int segmentIndex, string configurationXMLString);
    }
}
