/*
 * Extends the base cached-file listing with three in-memory dictionaries for guides, panoramics
 * and scans, each keyed by the entry's Guid string. AddToList stores those three types only in
 * their dictionary, while UpdateInList and RemoveFromList call the base first and then adjust the
 * dictionary. Each of these raises the matching listing-changed event on _serverCacheHandler.
 * Lookups and status checks try the dictionary first and then fall back to the base.
 * SanitizeCachedListing rewrites cached paths from the old common cache folder to the current one
 * before the base runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using Solrelia.PathAnalysis;
using Rebranding;
using XR.External;
using XR.Utility;

namespace XR.ManageCache
{
    [Serializable]
    [XmlRoot("ServerCachedFiles")]
    public class ServerCachedFileListing : BaseServerCachedFileListing
    {
        /// <summary>
        /// XmlIgnore keeps these dictionaries out of the XML document; they exist only in memory.
        /// </summary>
        [XmlIgnore]
        private Dictionary<string, GuideCachedFile> _cachedGuideFiles = new Dictionary<string, GuideCachedFile>();

        [XmlIgnore]
        private Dictionary<string, PanoramicCachedFile> _cachedPanoramicFiles = new Dictionary<string, PanoramicCachedFile>();

        [XmlIgnore]
        private Dictionary<string, ScanCachedFile> _cachedScanFiles = new Dictionary<string, ScanCachedFile>();
        
        /// <summary>
        /// Counts are taken before base.ClearCache, so each flag records whether that category had
        /// entries beforehand. Example: with 3 guides, no panoramics and 1 scan, and
        /// announceCacheChanges true, only the guide and scan events are raised; with false, none
        /// is raised here.
        /// </summary>
        public override void ClearCache(bool announceCacheChanges = true)
        {
            bool guidesChanged = _cachedGuideFiles.Count != 0;
            bool panoramixsChanged = _cachedPanoramicFiles.Count != 0;
            bool scansChanged = _cachedScanFiles.Count != 0;
            
            base.ClearCache(announceCacheChanges);
            
            if (announceCacheChanges)
            {
                if (guidesChanged) _serverCacheHandler.CachedGuideListingChanged?.Invoke();
                if (panoramixsChanged) _serverCacheHandler.CachedPanoramicListingChanged?.Invoke();
                if (scansChanged) _serverCacheHandler.CachedScanListingChanged?.Invoke();
            }
        }

        #region Cache Loading
        /// <summary>
        /// For the three dictionary-backed types a hit returns directly; a miss, like every other
        /// type, falls through to the base lookup.
        /// </summary>
        public override CachedFile GetCachedFileByID(CachedFileType cachedFileType, string id)
        {
            switch (cachedFileType)
            {
                case CachedFileType.Guide:
                    if (_cachedGuideFiles.ContainsKey(id)) return _cachedGuideFiles[id];
                    break;
                case CachedFileType.Panoramic:
                    if (_cachedPanoramicFiles.ContainsKey(id)) return _cachedPanoramicFiles[id];
                    break;
                case CachedFileType.Scan:
                    if (_cachedScanFiles.ContainsKey(id)) return _cachedScanFiles[id];
                    break;
            }
            return base.GetCachedFileByID(cachedFileType, id);
        }

        /// <summary>
        /// Mirrors GetCachedFileByID: a dictionary hit gives true, and otherwise the base decides.
        /// </summary>
        public override bool GetCachedStatus(CachedFileType cachedFileType, string id)
        {
            switch (cachedFileType)
            {
                case CachedFileType.Guide:
                    if (_cachedGuideFiles.ContainsKey(id)) return true;
                    break;
                case CachedFileType.Panoramic:
                    if (_cachedPanoramicFiles.ContainsKey(id)) return true;
                    break;
                case CachedFileType.Scan:
                    if (_cachedScanFiles.ContainsKey(id)) return true;
                    break;
            }
            return base.GetCachedStatus(cachedFileType, id);
        }

        /// <summary>
        /// Each of these getters builds a new list from the dictionary values; its order follows
        /// dictionary enumeration, and it is empty when nothing is cached.
        /// </summary>
        public List<GuideCachedFile> GetCachedGuides()
        {
            return _cachedGuideFiles.Values.ToList();
        }
        
        public List<PanoramicCachedFile> GetCachedPanoramics()
        {
            return _cachedPanoramicFiles.Values.ToList();
        }

        public List<ScanCachedFile> GetCachedScans()
        {
            return _cachedScanFiles.Values.ToList();
        }
        #endregion
        
        /// <summary>
        /// The base data is cleared first, then the three dictionaries, so every store ends up
        /// empty.
        /// </summary>
        protected override void ClearDataLists()
        {
            base.ClearDataLists();

            _cachedGuideFiles.Clear();
            _cachedPanoramicFiles.Clear();
            _cachedScanFiles.Clear();
        }
        
        /// <summary>
        /// Only the first cached file is inspected. If its FilePath contains the old common path
        /// followed by a backslash, every entry's FilePath is rewritten with ReplaceFirst(oldPath,
        /// newPath) and cacheAltered becomes true, so the base sees the change. If files exist but
        /// the first one does not match, cacheAltered is overwritten to false; with an empty list
        /// the passed value is kept.
        /// </summary>
        protected override void SanitizeCachedListing(bool cacheAltered = false)
        {
            string oldPath = RebrandingManager.OLD_COMMON_CACHE_PATH;
            string newPath = ApplicationManager.XR_COMMON_FOLDER_PATH;
            bool needsUpdatingInOldWay = false;
            if (CachedFiles.Count > 0)
            {
                needsUpdatingInOldWay = CachedFiles[0].FilePath.Contains(oldPath + "\\");
                cacheAltered = needsUpdatingInOldWay;
            }
            for(int i = CachedFiles.Count -1; i>=0; i--)
            {
                if(needsUpdatingInOldWay)
                    CachedFiles[i].FilePath = CachedFiles[i].FilePath.ReplaceFirst(oldPath, newPath);
            }
            base.SanitizeCachedListing(cacheAltered);
        }

        /// <summary>
        /// For the three dictionary types, presence is answered by the dictionary alone with no
        /// base fallback, unlike GetCachedStatus.
        /// </summary>
        protected override bool CachedFilePresentInListing(CachedFile cachedFile)
        {
            switch (cachedFile.FileType)
            {
                case CachedFileType.Guide:
                    return _cachedGuideFiles.ContainsKey(cachedFile.Guid);
                case CachedFileType.Panoramic:
                    return _cachedPanoramicFiles.ContainsKey(cachedFile.Guid);
                case CachedFileType.Scan:
                    return _cachedScanFiles.ContainsKey(cachedFile.Guid);
                default:
                    return base.CachedFilePresentInListing(cachedFile);
            }
        }

        /// <summary>
        /// TryAdd keeps the first entry for a Guid, so a duplicate is logged as a warning and
        /// raises no event. The as-cast needs the runtime type to match FileType; otherwise null is
        /// stored under the key.
        /// </summary>
        protected override void AddToList(CachedFile cachedFile)
        {
            switch (cachedFile.FileType)
            {
                case CachedFileType.Guide:
                    if (_cachedGuideFiles.TryAdd(cachedFile.Guid, cachedFile as GuideCachedFile))
                    {
                        _serverCacheHandler.CachedGuideListingChanged?.Invoke();
                    }
                    else
                    {
                        Debug.LogWarning($"[CACHE] duplicate guide found for {cachedFile.FileName}, ID={cachedFile.Guid}" );
                    }
                    break;
                case CachedFileType.Panoramic:
                    if (_cachedPanoramicFiles.TryAdd(cachedFile.Guid, cachedFile as PanoramicCachedFile))
                    {
                        _serverCacheHandler.CachedPanoramicListingChanged?.Invoke();
                    }
                    else
                    {
                        Debug.LogWarning($"[CACHE] duplicate panoramic found for {cachedFile.FileName}, ID={cachedFile.Guid}" );
                    }
                   
                    break;
                case CachedFileType.Scan:
                    if (_cachedScanFiles.TryAdd(cachedFile.Guid, cachedFile as ScanCachedFile))
                    {
                        _serverCacheHandler.CachedScanListingChanged?.Invoke();
                    }
                    else
                    {
                        Debug.LogWarning($"[CACHE] duplicate scan found for {cachedFile.FileName}, ID={cachedFile.Guid}" );
                    }
                    
                    break;
                default:
                    base.AddToList(cachedFile);
                    break;
            }
        }

        /// <summary>
        /// The base update runs first. The dictionary entry is replaced only when its Guid is
        /// already present, so an unknown Guid is not added, but the listing-changed event fires in
        /// both cases.
        /// </summary>
        protected override void UpdateInList(CachedFile cachedFile)
        {
            base.UpdateInList(cachedFile);
            switch (cachedFile.FileType)
            {
                case CachedFileType.Guide:
                    if (_cachedGuideFiles.ContainsKey(cachedFile.Guid)) _cachedGuideFiles[cachedFile.Guid] = cachedFile as GuideCachedFile;
                    _serverCacheHandler.CachedGuideListingChanged?.Invoke();
                    break;
                case CachedFileType.Panoramic:
                    if (_cachedPanoramicFiles.ContainsKey(cachedFile.Guid)) _cachedPanoramicFiles[cachedFile.Guid] = cachedFile as PanoramicCachedFile;
                    _serverCacheHandler.CachedPanoramicListingChanged?.Invoke();
                    break;
                case CachedFileType.Scan:
                    if (_cachedScanFiles.ContainsKey(cachedFile.Guid)) _cachedScanFiles[cachedFile.Guid] = cachedFile as ScanCachedFile;
                    _serverCacheHandler.CachedScanListingChanged?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// The base removal comes first. Dictionary.Remove on a missing Guid does nothing, and the
        /// category's event fires regardless.
        /// </summary>
        protected override void RemoveFromList(CachedFile cachedFile)
        {
            base.RemoveFromList(cachedFile);

            switch (cachedFile.FileType)
            {
                case CachedFileType.Guide:
                    _cachedGuideFiles.Remove(cachedFile.Guid);
                    _serverCacheHandler.CachedGuideListingChanged?.Invoke();
                    break;
                case CachedFileType.Panoramic:
                    _cachedPanoramicFiles.Remove(cachedFile.Guid);
                    _serverCacheHandler.CachedPanoramicListingChanged?.Invoke();
                    break;
                case CachedFileType.Scan:
                    _cachedScanFiles.Remove(cachedFile.Guid);
                    _serverCacheHandler.CachedScanListingChanged?.Invoke();
                    break;
            }
        }
    }
}
