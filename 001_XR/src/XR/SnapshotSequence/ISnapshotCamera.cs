using UnityEngine;

namespace XR.SnapshotSequence
{
    /// <summary>
    /// IsnapshotCamera methods are implemented in class declarations while connecting xml design configuration to snapshot proper camera positioning
    /// </summary>
    public interface ISnapshotCamera
    {
        /// <summary>
        /// Target, eye and up vector are kept as strings from the XML and must be parsed before
        /// use.
        /// </summary>
        string Target { get; }
        string Eye { get; }
        string UpVector { get; }

    }
}
