namespace XR.ManageCache
{
    /// <summary>
    /// Description of available file types which can be assigned to a cached file in CacheFileManager
    /// Note that this is used in storage / serialized, and mustn't diverge from "onwards and upwards" only.
    /// i.e. It's ok to add a new type at the bottom of the list, but don't remove any lest it break old legacy saved data
    /// </summary>
    public enum CachedFileType
    {
        /// <summary>
        /// Values are stored in saved data; only append new types and never renumber or remove
        /// existing ones.
        /// </summary>
        Data = 0,
        Miscellaneous = 1,
        Model = 2,
        Experience = 3,
        Output = 4,
        Guide = 5,
        Panoramic = 6,
        Scan = 7,
        Video = 8
    }
}
