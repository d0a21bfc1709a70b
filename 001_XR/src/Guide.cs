using System;
using System.Threading.Tasks;
using System.Xml.Serialization;
using XR.External;
using XR.ManageCache;
using XR.ModelSelect;

/// <summary>
/// Contains information regarding guide data
/// </summary>
[Serializable]
public class Guide : ModelListingSelectable, ICacheableData
{
    [XmlElement]
    public System.Guid Id;

    [XmlElement]
    public string Name;

    [XmlElement]
    public string Description;

    [XmlElement]
    public long FileSize;

    [XmlElement]
    public DateTime ModifiedDate;

    [XmlElement]
    public String Folder;

    [XmlElement]
    public System.Guid FolderId;

    [XmlElement]
    public string Permission;

    [XmlElement]
    public System.Guid ProductionLayoutModelId;

    [XmlElement]
    public System.Guid ProductionLayoutId;

    [XmlElement]
    public string ProductionLayoutName;

    [XmlElement]
    public string ProductionLayoutDesc;

    /// <summary>
    /// -1 means no download is under way: the initial state, after a caught failure, or after
    /// removal from cache.
    /// </summary>
    private float _downloadToCacheProgress = -1;

    private FileCacheManager _cacheManager;

    /// <summary>
    /// Need to define what type of selectable in the derived class overrides.
    /// Used to determine how to call single config creation for each option.
    /// </summary>
    public override EModelListingSelectableType SelectableType => EModelListingSelectableType.Guide;

    /// <summary>
    /// The file download progress of the cached (attempted at least) file 
    /// </summary>
    public float DownloadToCacheProgress => _downloadToCacheProgress;

    /// <summary>
    /// Download the file to be used into cache
    /// </summary>
    public async Task DownloadToCacheAsync(Action<float> progressCallback = null)
    {
        try
        {
            if (_cacheManager == null)
            {
                // Fetched lazily on first use and then reused.
                _cacheManager = XR.General.Managers.Get<FileCacheManager>();
            }

            // Set to 0 at the start so DownloadToCacheProgress reads 0, not -1, while the request
            // begins.
            _downloadToCacheProgress = 0f;

            if (progressCallback == null)
            {
                progressCallback = (progress) => 
                { 
                    _downloadToCacheProgress = progress; 
                };
            }
            else
            {
                // += forms a multicast delegate, so the caller's callback still runs alongside the
                // internal progress store.
                progressCallback += (progress) => 
                { 
                    _downloadToCacheProgress = progress; 
                };
            }

            await _cacheManager.RequestGuideAsync(this, progressCallback);
        }
        catch (InvalidOperationException err)
        {
            // Only InvalidOperationException is caught here. Other exceptions reach the awaiting
            // caller with progress left at its last value.
            UnityEngine.Debug.LogError(err);
            _downloadToCacheProgress = -1;
        }
    }

    /// <summary>
    /// Remove the file from the cache of use
    /// </summary>
    public void RemoveFromCache()
    {
        if (_cacheManager == null)
        {
            _cacheManager = XR.General.Managers.Get<FileCacheManager>();
        }

        _cacheManager.DeleteCachedFileByID(CachedFileType.Guide, Id.ToString());
        // Returns to the not-downloaded marker after deletion.
        _downloadToCacheProgress = -1;
    }


}
