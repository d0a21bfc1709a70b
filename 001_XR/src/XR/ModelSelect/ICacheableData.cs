using System.Threading.Tasks;

namespace XR.ModelSelect
{
    /// <summary>
    /// Implements an ICacheableData class, functioning as a generic that can be applied to a number of different data types which are supported by our caching system
    /// </summary>
    public interface ICacheableData
    {
        /// <summary>
        ///     0 = beginning
        ///     1 = complete download to cache (whether previously downloaded or not)
        /// </summary>
        float DownloadToCacheProgress { get; }

        //!< Submits request to cached file manager for asset to download to cache. Ensures cache file entry is created and returns progress when complete (instantly, if already in cache)
        Task DownloadToCacheAsync(System.Action<float> progressCallback = null);
        //!< Invokes comamnd in chached file manager to remove file from cached storage.
        void RemoveFromCache();
    }
}
