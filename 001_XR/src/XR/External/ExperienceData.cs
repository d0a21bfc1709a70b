using System;

namespace XR.External
{
    /// <summary>
    /// Process-wide state for the experience being loaded or saved; the loader and save manager
    /// read it without locking.
    /// </summary>
    public static class ExperienceData
    {
        /// <summary>
        ///     Gets/Sets the current experience.
        /// </summary>
        public static Experience Experience { get; set; }

        /// <summary>
        ///     Gets/Sets the current model id.
        /// </summary>
        public static Guid ModelId { get; set; }

        /// <summary>
        ///     Set the height offset if the model is in a scene and should honour it.
        /// </summary>
        public static bool HonourHeightOffset { get; set; }
    }
}
