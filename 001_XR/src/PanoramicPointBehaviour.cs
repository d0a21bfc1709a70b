using System;
using UnityEngine;

/// <summary>
/// This class deals with the visualisation and mapping of PanoramicPoint data into 
/// a physical space around a user at runtime
/// </summary>
public class PanoramicPointBehaviour : MonoBehaviour
{
    /// <summary>
    /// Provides the object with all of its associated data
    /// </summary>
    public PanoramicPoint PanoramicPoint;

    /// <summary>
    /// Appearance of this object when it is spawned
    /// </summary>
    public Material PanoramicImage;

    /// <summary>
    /// Index determining the order of the panoramic points if multiple are in the same image
    /// </summary>
    public int Index;

    /// <summary>
    /// Path of the image displayed by this point
    /// </summary>
    public string ImagePath;

    /// <summary>
    /// Texture calculated from path defined by PanoramicPoint
    /// </summary>
    public Texture2D PanoramicTexture;
}
