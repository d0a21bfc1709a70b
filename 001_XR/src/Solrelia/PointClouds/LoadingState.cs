namespace Solrelia.PointClouds
{
    /// <summary>
    /// What the point cloud reader is doing: nothing (Inactive), reading the points file, or
    /// building the meshes from the points read. Callers wait for Inactive before using the result.
    /// </summary>
    public enum LoadingState
    {
        Inactive,
        Reading,
        Building
    }
}
