/*
 * Per-server cache handler that adds typed accessors over its cached-file listing. Each getter
 * takes the listing's guide, panoramic or scan entries and returns the wrapped file objects as a
 * new array. One constructor opens an existing cache from its directory and persistent-data paths.
 * The other also takes the server ID and alias, which is how ServerCacheManager creates a new
 * cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Solrelia.PathAnalysis;
using XR.External;

namespace XR.ManageCache
{
    /// <summary>
    /// The Server Cache is per server connection, because GUIDs are not unique across servers.
    /// Only one Server Cache is 'current' at most point in time
    /// </summary>
    public class ServerCacheHandler : BaseServerCacheHandler
    {
        public ServerCacheHandler(string serverCachePath, string serverPersistentDataPath) : base(serverCachePath, serverPersistentDataPath) { }
        public ServerCacheHandler(string serverCachePath, Guid serverID, string serverAlias, string serverPersistentDataPath) : base(serverCachePath, serverID, serverAlias, serverPersistentDataPath) { }

        #region Cache Loading

        /// <summary>
        /// Copies each entry's GuideFile into an array of the same length, in the order the listing
        /// returns them; an empty listing gives a zero-length array. The panoramic and scan getters
        /// follow the same pattern.
        /// </summary>
        public Guide[] GetCachedGuides()
        {
            List<GuideCachedFile> cachedGuides = _serverCachedFileListing.GetCachedGuides();
            Guide[] guides = new Guide[cachedGuides.Count];

            for (int i = 0; i < cachedGuides.Count; i++)
            {
                guides[i] = cachedGuides[i].GuideFile;
            }
            return guides;
        }

        public PanoramicFile[] GetCachedPanoramicFiles()
        {
            List<PanoramicCachedFile> cachedFiles = _serverCachedFileListing.GetCachedPanoramics();
            var files = new PanoramicFile[cachedFiles.Count];

            for (int i = 0; i < cachedFiles.Count; i++)
            {
                files[i] = cachedFiles[i].PanoramicFile;
            }
            return files;
        }

        public CADFile[] GetCachedScans()
        {
            List<ScanCachedFile> cachedFiles = _serverCachedFileListing.GetCachedScans();
            CADFile[] files = new CADFile[cachedFiles.Count];

            for (int i = 0; i < cachedFiles.Count; i++)
            {
                files[i] = cachedFiles[i].ScanFile;
            }
            return files;
        }
        #endregion
    }
}
