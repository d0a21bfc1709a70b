namespace XRServer
{
    /// <summary>
    /// Flags determining which parts of a user avatar should be shown. Not typically used in props but can be if required.
    /// </summary>
    [System.Flags]
    public enum AvatarBody
    {
        /// <summary>
        /// Flags enum: Head | Torso = 3 shows both parts.
        /// </summary>
        None  = 0,
        Head  = 0x00000001,
        Torso = 0x00000002
    }
}
