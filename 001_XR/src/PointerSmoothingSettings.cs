using System;
using UnityEngine;

/// <summary>
/// The Range attributes limit values only in the Inspector; values set from code are not clamped.
/// </summary>
[Serializable]
public class PointerSmoothingSettings
{
    [SerializeField]
    public bool UseSmoothing;     // Whether to use slerp smoothing on pointer tracking or realtime tracking

    [SerializeField]
    [Range(0.001f, 1.0f)]
    public float PositionSmoothing = 0.005f;   // How slowly to smooth positional movement

    [SerializeField]
    [Range(0.001f, 15f)]
    public float RotationSmoothing = 1.5f;     // How sharply to smooth rotational movement
}
