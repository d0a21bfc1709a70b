/*
 * Holds the data-layer enums for view modes, experience kinds, listing entries, sorting and scene
 * file locations, plus a zip loader contract and a license result record. Every enum numbers from
 * zero in order, so adding a member anywhere but the end renumbers the later ones.
 */
using System.Collections.Generic;

namespace XR.External
{
    public enum EDataViewMode
    {
        None,
        CADFiles,
        Guides,
        Panoramics,
        Experiences,
        Libraries,
        Loaded,
        Recent,
        Scenery,
        Points,
        Posed,
        Cintoo,
        Outputs
    }

    public enum EExperienceType
    {
        None,
        Visualization,
        Snapshots,
        Layout,
        Animation,
        PMI,
        MaterialConfiguration,
        Waypoints,
        ScanData,
        PanoramicImages,
        Guide,
        Ungroup,
        Manikin,
        ShrinkWrap,
        TimeAndMotion,
        SlicedOutput,
        SwapConfiguration,
        Unsupported
    }

    public enum EMainExperienceType
    {
        None,
        Visualization,
        Snapshots,
        Layout
    }

    public enum EModelListingSelectableType
    {
        None,
        ProjectFolder,
        CADFile,
        Guide,
        Panoramic,
        Experience,
        Output
    }

    /// <summary>
    /// Both loaders report the outcome as a bool and set the out error string.
    /// </summary>
    public interface IExperienceFileLoader
    {
        bool LoadFromZip(string zipFile, out string error);
        bool LoadFromZips(List<string> zipFiles, out string error);
    }

    /// <summary>
    /// Bundles the license bytes with two separate flags and an error text, so more than one can be
    /// set at once.
    /// </summary>
    public struct LicenseResult
    {
        public byte[] license;
        public bool isLicenseError;
        public bool isUnregistered;
        public string error;
    }

    /// <summary>
    /// Each key has ascending then descending, so NameAsc is 0 and SizeDes is 5.
    /// </summary>
    public enum SortType
    {
        NameAsc,
        NameDes,
        DateAsc,
        DateDes,
        SizeAsc,
        SizeDes
    }

    public enum WorldSceneFileLocation
    {
        BuildAdjacent,
        EnvVar,
        PlatformSpecific,
        XRCommon
    }
}
