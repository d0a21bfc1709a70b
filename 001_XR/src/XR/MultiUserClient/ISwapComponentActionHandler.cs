using System;

namespace XR.MultiUserClient
{
    /// <summary>
    /// Handles requests to network and synchronize swap component actions.
    /// </summary>
    public interface ISwapComponentActionHandler
    {
        /// <summary>
        /// Toggles whether this handler acts on swap requests at all.
        /// </summary>
        void SetActiveState(bool isActive);
        /// <summary>
        /// The alternative is named by Guid here, but the listener receives it as a string.
        /// </summary>
        void LoadAlternativeModel(int instanceID, int alternativeIndex, Guid alternativeGUID, bool alternativeModelActive);
        void ResetToOriginal(int instanceID);
        void ProcessedLateJoinState();
        /// <summary>
        /// Configuration XML arrives in pieces; all totalSegments pieces must be gathered before
        /// the text is complete.
        /// </summary>
        void ReceiveConfigurationXMLStringSegment(int totalSegments, int segmentIndex, string configurationSegment);
    }
}
