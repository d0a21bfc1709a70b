/*
 * Keeps one ServerCacheHandler for each server cache directory under the cache root and treats at
 * most one of them as current. The constructor scans the root, loads every directory the base
 * handler recognizes and makes the first one current. UseServerCache later switches by handler,
 * server ID or alias, and re-keys or creates a cache when needed. The Has*, path, lookup, status
 * and listing members forward to the current handler and fall back to an empty value, false or
 * null when there is none. Each switch to a handler with a different ServerID raises the file
 * cache manager's CacheChanged event.
 */
using System;
using System.IO;
using System.Security.Policy;
using System.Xml.Serialization;
using XR.External;
using XR.General;
using XR.ProductionLayout;
using XR.UI;
using XR.Utility;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using Rebranding;

namespace XR.ManageCache
{
    public class ServerCacheManager
    {
        /// <summary>
        /// Root under which each server cache directory is named by its server ID string.
        /// </summary>
        private readonly string _cachePath = "";
        /// <summary>
        /// Parallel root for per-server persistent data, combined with the same directory name as
        /// _cachePath.
        /// </summary>
        private readonly string _persistentDataPath = "";

        /// <summary>
        /// Holds every handler found at startup or created later; ServerCacheHandlers returns this
        /// same list instance.
        /// </summary>
        private readonly List<ServerCacheHandler> _serverCacheHandlers = new List<ServerCacheHandler>();
        public List<ServerCacheHandler> ServerCacheHandlers => _serverCacheHandlers;

        /// <summary>
        /// Owner of the CacheChanged event raised on each switch of the current cache; it must be
        /// non-null before the startup scan runs.
        /// </summary>
        private readonly XR.External.BaseFileCacheManager _fileCacheManager;

        private ServerCacheHandler _currentServerCache;
        public ServerCacheHandler CurrentServerCache => _currentServerCache;

        /// <summary>
        /// These forwarders return string.Empty or false when no cache is current.
        /// </summary>
        public string LastChecksum => _currentServerCache != null ? _currentServerCache.Checksum : string.Empty;

        public bool HasCachedGuides => _currentServerCache != null && _currentServerCache.HasCachedGuides;
        public bool HasCachedModels => _currentServerCache != null && _currentServerCache.HasCachedModels;
        public bool HasCachedProjects => _currentServerCache != null && _currentServerCache.HasCachedProjects;
        public bool HasCachedPanoramics => _currentServerCache != null && _currentServerCache.HasCachedPanoramics;
        public string CachePath => _currentServerCache != null ? _currentServerCache.CachePath : string.Empty;
        public string ProjectsFile => _currentServerCache != null ? _currentServerCache.ProjectsFile : string.Empty;
        public string ModelsFile => _currentServerCache != null ? _currentServerCache.ModelsFile : string.Empty;
        public string GuidesFile => _currentServerCache != null ? _currentServerCache.GuidesFile : string.Empty;
        public string PanoramasFile => _currentServerCache != null ? _currentServerCache.PanoramasFile : string.Empty;

        public ServerCacheManager(XR.External.BaseFileCacheManager fileCacheManager, string cachePath, string persistentDataPath)
        {
            _fileCacheManager = fileCacheManager;
            _cachePath = cachePath;
            _persistentDataPath = persistentDataPath;

            // The fields are assigned before the scan because SetCurrentServerCache, which the
            // scan calls, reads _fileCacheManager.
            FindExistingServerCaches();
        }

        /// <summary>
        /// Returns false without switching when the current cache already has this ServerID. The
        /// handler is not added to ServerCacheHandlers here.
        /// </summary>
        public bool UseServerCache(ServerCacheHandler serverCacheHandler)
        {
            if (_currentServerCache != null && _currentServerCache.ServerID == serverCacheHandler.ServerID)
            {
                return false;
            }

            SetCurrentServerCache(serverCacheHandler); 
            return true;
        }

        /// <summary>
        /// Resolves a cache in priority order: the current cache's ID, then any handler with this
        /// ID (which also gains the alias), then any handler already carrying the alias, and
        /// otherwise a new cache. It returns false only when the current cache already has
        /// serverID. Example: a cache first stored under alias "Main" with a generated ID, and
        /// later reached with a real ID, matches by alias and is re-keyed to that ID.
        /// </summary>
        public bool UseServerCache(Guid serverID, string serverAlias)
        {
            if (_currentServerCache != null && _currentServerCache.ServerID == serverID)
            {
                return false; // Already using cache
            }

            // See if there is a server cache with the given id
            foreach (ServerCacheHandler serverCacheHandler in _serverCacheHandlers)
            {
                if (serverCacheHandler.ServerID == serverID)
                {
                    SetCurrentServerCache(serverCacheHandler);
                    _currentServerCache.AddServerCacheAlias(serverAlias);
                    return true;
                }
            }

            // See if there is a server cache with the same name
            foreach (ServerCacheHandler serverCacheHandler in _serverCacheHandlers)
            {
                if (serverCacheHandler.ServerCacheHasAlias(serverAlias))
                {
                    // An empty ID gives nothing to re-key to, so the alias-matched handler keeps
                    // its existing ID.
                    if (serverID != Guid.Empty)
                    {
                        FixServerCacheID(serverCacheHandler, serverID);
                    }
                    SetCurrentServerCache(serverCacheHandler);
                    return true;
                }
            }

            // No server cache exists
            if (serverID == Guid.Empty)
            {
                serverID = Guid.NewGuid();
            }
            SetCurrentServerCache(CreateNewServerCache(serverID, serverAlias));
            if (_currentServerCache == null)
            {
                Debug.LogError($"Failed to create new Server Cache Handler with identifier {serverID}");
            }
            return true;
        }

        /// <summary>
        /// Checks every known handler, current or not, and returns a new list that is empty when
        /// none has cached data.
        /// </summary>
        public List<ServerCacheHandler> GetAllCachesWithContent()
        {
            List<ServerCacheHandler> returnList = new List<ServerCacheHandler>();

            foreach (ServerCacheHandler serverCacheHandler in _serverCacheHandlers)
            {
                if (serverCacheHandler.HasCachedData)
                {
                    returnList.Add(serverCacheHandler);
                }
            }

            return returnList;
        }

        public List<CachedFile> GetListOfAllCachedFiles()
        {
            return _currentServerCache == null ? new List<CachedFile>() : _currentServerCache.GetListOfAllCachedFiles();
        }

        /// <summary>
        /// Both outputs are zero when no cache is current.
        /// </summary>
        public void GetTotals(out int fileCount, out int size)
        {
            if (_currentServerCache == null)
            {
                fileCount = 0;
                size = 0;
                return;
            }
            _currentServerCache.GetTotals(out fileCount, out size);
        }
        
        /// <summary>
        /// Clears every handler but announces changes only for the one sharing the current cache's
        /// ServerID. It reads _currentServerCache.ServerID, so it needs a current cache whenever
        /// any handler exists.
        /// </summary>
        public void ClearAllServerCaches()
        {
            foreach (var serverCacheHandler in _serverCacheHandlers)
            {
                ClearServerCache(serverCacheHandler, serverCacheHandler.ServerID == _currentServerCache.ServerID);
            }
        }

        public void ClearServerCache(ServerCacheHandler serverCacheHandler, bool announceCacheChanges = true)
        {
            serverCacheHandler.ClearCache(announceCacheChanges);
        }

        /// <summary>
        /// Both of these edits are dropped when no cache is current.
        /// </summary>
        public void AddToCachedUnderstanding(CachedFile cachedFile)
        {
            _currentServerCache?.AddToCachedUnderstanding(cachedFile);
        }

        public void RemoveFromCachedUnderstanding(CachedFile cachedFile)
        {
            _currentServerCache?.RemoveFromCachedUnderstanding(cachedFile);
        }
        
        public XR.External.CADFile GetModelByID(string id)
        {
            if (_currentServerCache == null)
            {
                return null;
            }

            return _currentServerCache.GetModelByID(id);
        }
        
        public CachedFile GetCachedFileByID(CachedFileType cachedFileType, string id)
        {
            if (_currentServerCache == null)
            {
                return null;
            }
            
            return _currentServerCache.GetCachedFileByID(cachedFileType, id);
        }

        public bool GetCachedStatus(CachedFileType cachedFileType, string id)
        {
            if (_currentServerCache == null)
            {
                return false;
            }
            
            return _currentServerCache.GetCachedStatus(cachedFileType, id);
        }

        /// <summary>
        /// Compares the handler's CachePath with the directory's full path by exact string
        /// equality, so a different letter case or a trailing separator gives false.
        /// </summary>
        public bool IsDirectoryServerCache(DirectoryInfo directoryInfo)
        {
            foreach (ServerCacheHandler serverCacheHandler in _serverCacheHandlers)
            {
                if (serverCacheHandler.CachePath ==  directoryInfo.FullName)
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsModelCached(string id)
        {
            if (_currentServerCache == null)
            {
                return false;
            }

            return _currentServerCache.GetCachedStatus(CachedFileType.Model, id);
        }

        /// <summary>
        /// Builds both paths from the ID string, for example _cachePath "C:\Cache" gives
        /// "C:\Cache\&lt;id&gt;". It registers the handler but does not make it current; callers
        /// pass the result to SetCurrentServerCache.
        /// </summary>
        private ServerCacheHandler CreateNewServerCache(Guid serverID, string serverAlias)
        {
            var directoryPath = Path.Combine(_cachePath, serverID.ToString());
            var persistentDataPath = Path.Combine(_persistentDataPath, serverID.ToString());

            var serverCacheHandler = new ServerCacheHandler(directoryPath, serverID, serverAlias, persistentDataPath);
            _serverCacheHandlers.Add(serverCacheHandler);
            return serverCacheHandler;
        }

        /// <summary>
        /// Rebuilds the paths under both roots from the new ID and moves the licensing player prefs
        /// from the old ID to the new one before altering the handler.
        /// </summary>
        private void FixServerCacheID(ServerCacheHandler serverCacheHandler, Guid newServerID)
        {
            var directoryPath = Path.Combine(_cachePath, newServerID.ToString());
            var persistentDataPath = Path.Combine(_persistentDataPath, newServerID.ToString());

            // Read before AlterServerCache receives the new ID, so the licensing correction gets
            // the old value.
            Guid oldServerID = serverCacheHandler.ServerID;
            BaseLicensingManager.Instance.CorrectOldCachePlayerPrefs(oldServerID, newServerID);
            
            serverCacheHandler.AlterServerCache(newServerID, directoryPath, persistentDataPath);
        }

        /// <summary>
        /// Resets the state directly, without raising CacheChanged; the first recognized directory
        /// in Directory.GetDirectories order then becomes current and raises it.
        /// Directory.GetDirectories throws if _cachePath does not exist.
        /// </summary>
        private void FindExistingServerCaches()
        {
            _serverCacheHandlers.Clear();
            _currentServerCache = null;

            string[] cachePaths = Directory.GetDirectories(_cachePath);
            foreach (string cachePath in cachePaths)
            {
                var directoryInfo = new DirectoryInfo(cachePath);
                if (BaseServerCacheHandler.IsServerCache(directoryInfo.FullName))
                {
                    string directoryName = directoryInfo.Name;

                    // The handler is built from the directory name under both roots, so its
                    // persistent-data folder has the same name as its cache folder.
                    var serverCacheHandler = new ServerCacheHandler(Path.Combine(_cachePath, directoryName), Path.Combine(_persistentDataPath, directoryName));
                    _serverCacheHandlers.Add(serverCacheHandler);
                    if (_currentServerCache == null)
                    {
                        SetCurrentServerCache(serverCacheHandler);
                    }
                }
                else
                {
                    Debug.LogError($"Found Potential Server Cache {directoryInfo.FullName}, However Does Not Contain Cache Understanding");
                }
            }
        }
    
        /// <summary>
        /// The ServerID guard makes selecting the same server again a no-op that raises no event,
        /// even when a different handler object carries that ID.
        /// </summary>
        private void SetCurrentServerCache(ServerCacheHandler serverCacheHandler)
        {
            if (_currentServerCache != null && _currentServerCache.ServerID == serverCacheHandler.ServerID)
            {
                return;
            }
        
            _currentServerCache = serverCacheHandler;
            _fileCacheManager.CacheChanged?.Invoke();
        }
    }
}
