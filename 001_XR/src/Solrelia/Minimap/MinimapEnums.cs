/*
 * Declares the minimap's display and interface states and its zoom and pan commands; pan can reset
 * to the origin or to the player.
 */
using MeshLineRenderer;
using UnityEngine;
using UnityEngine.Rendering;
using XR;
using XR.External;
using Debug = UnityEngine.Debug;

namespace Solrelia.Minimap
{
    public enum MinimapDisplayState
    {
        Maximised,
        Minimised,
        Disabled
    }
    
    public enum MinimapInterfaceState
    {
        Layers,
        MapControl,
        MapOnly
    }

    public enum MinimapZoomType
    {
        In,
        Out,
        Reset
    }
    
    public enum MinimapPanType
    {
        Up,
        Down,
        Left,
        Right,
        ResetToOrigin,
        ResetToPlayer
    }
}
