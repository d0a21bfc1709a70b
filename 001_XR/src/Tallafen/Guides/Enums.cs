/*
 * Declares the guide enums: object kinds as bit flags, and tools, ghosts, arrows, hands and
 * difficulty as numbered lists.
 */
using System;
using System.Xml.Serialization;

namespace Tallafen.Guides
{
    /// <summary>
    /// Each kind is one bit, so Component | Ghost is 1 + 16 = 17, and a kind is tested with &amp;.
    /// </summary>
    [Flags]
    public enum GuideObjectType
    {
        Component = 1 << 0,
        Assembly = 1 << 1,
        AssemblyNode = 1 << 2,
        AssemblyNodeGroup = 1 << 3,
        Ghost = 1 << 4,
        Shape = 1 << 5,
        ToolActivator = 1 << 6,
        MediaItem = 1 << 7,
        AnimatedModel = 1 << 8,
        PointCloud = 1 << 9,
        /// <summary>
        /// All is ~0, which sets every bit, so it matches any combination.
        /// </summary>
        All = ~0
    }

    public enum ActivatorType
    {
        FlatScrewdriverClockwise,
        FlatScrewdriverAntiClockwise,
        PhillipsScrewdriverClockwise,
        PhillipsScrewdriverAntiClockwise,
        PistolGun,
        AdjustableWrench,
        Combiwrench,
        Cloth,
        Pliers
    }

    public enum ArrowCurvature
    {
        Straight,
        Left,
        Right
    }

    /// <summary>
    /// Shared names have different numbers here than in ActivatorType, because Normal is 0 and
    /// Cloth is absent; only Pliers is 8 in both.
    /// </summary>
    public enum GhostType
    {
        Normal,
        FlatScrewdriverClockwise,
        FlatScrewdriverAntiClockwise,
        PhillipsScrewdriverClockwise,
        PhillipsScrewdriverAntiClockwise,
        PistolGun,
        AdjustableWrench,
        Combiwrench,
        Pliers
    }

    public enum GuideDifficulty
    {
        Level0,
        Level1,
        Level2,
        Level3,
        Level4
    }

    public enum GuidesTool
    {
        Cloth,
        Combiwrench,
        Pliers,
        FlatScrewdriver,
        PhillipsScrewdriver,
        PistolGun,
        AdjustableWrench
    }

    public enum HandType
    {
        OpenHand,
        Grabbing,
        Pointing
    }
}
