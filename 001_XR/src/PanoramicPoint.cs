using UnityEngine;

/// <summary>
/// This class contains data about a panoramic point that may be added to the panoramic experience
/// </summary>
public class PanoramicPoint
{
    /// <summary>
    /// The numeric values are fixed at 0 and 1, so any stored or compared integer form of the type
    /// keeps its meaning even if the members are reordered.
    /// </summary>
    public enum MediaType { Image = 0, Video = 1 }

    /// <summary>
    /// Initial position of this point when the object is spawned
    /// </summary>
    public Vector3 Position;

    /// <summary>
    /// Initial rotation of this point when the object is spawned
    /// </summary>
    public Vector3 Rotation;

    /// <summary>
    /// Friendly name for this panoramic point
    /// </summary>
    public string Name;

    /// <summary>
    /// The media type located at this point for display to the user
    /// </summary>
    public MediaType Type;

    /// <summary>
    /// The file path from which to load the media
    /// </summary>
    public string FilePath;

    /// <summary>
    /// Indicates whether the point was successfully read
    /// </summary>
    public bool SuccessfullyRead;
}
