using System;

namespace XR.General
{
    /// <summary>
    /// Flags enum with power-of-two values, so platforms combine, e.g. Desktop | VR = 3; None = 0
    /// means no platform.
    /// </summary>
    [Flags]
    public enum PlatformType
    {
        None = 0,
        Desktop = 1,              //!< Computer-monitor based application used by a single user
        VR = 2,                   //!< Virtual-reality application used in collaboration with desktop clients
        VR_Android = 4,           //!< Tethered Android (Vive Focus, Pico, etc.) application.
        HoloLens = 8              //!< Windows-based HoloLens system used in collaboration with desktop clients

    }
}
