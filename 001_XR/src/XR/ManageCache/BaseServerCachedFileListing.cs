/*
 * Keeps one server's record of cached files and aliases, plus per-type lookup dictionaries keyed
 * by each file's Guid. After XML deserialisation, SetServerCacheHandler must be called: it stores
 * the owning handler and a change callback, works out the display name from the aliases, rebuilds
 * the dictionaries from CachedFiles and drops entries whose files are no longer on disk. Methods
 * that change the listing keep the list and dictionaries in step and then invoke the change
 * callback, which BaseServerCacheHandler wires to UpdateCachedUnderstandingFile so the whole
 * listing is re-serialised. Model and experience changes also raise the handler's listing-changed
 * actions. Only ServerID, KnownAliases and CachedFiles are written to XML.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using UnityEngine;
using XR.External;

namespace XR.ManageCache
{
    public class BaseServerCachedFileListing
    {
        /// <summary>
        /// We get the servers GUID when we connect to the server
        /// </summary>
        [XmlElement]
        public System.Guid ServerID;

        /// <summary>
        /// This is the list of all known aliases of the server. This list contains both IP Address and Server Name information. The IP knowledge allows us
        /// to easier determine if a server has been previously been connected to from a different address (e.g. wifi & 4G)
        /// </summary>
        [XmlArray( "KnownAliases" ), XmlArrayItem( "Alias" )]
        public List<string> KnownAliases;
        
        /// <summary>
        /// The persisted source of truth; the five dictionaries below are not serialised and are
        /// rebuilt from this list by EstablishDataLists.
        /// </summary>
        [XmlArray( "ArrayOfCachedFiles" ), XmlArrayItem( "CachedFile" )]
        public List<CachedFile> CachedFiles;

        [XmlIgnore]
        public string ServerCacheName => _serverCacheName;

        [XmlIgnore]
        public List<string> AlternativeServerCacheNames => _alternativeCacheNames;

        /// <summary>
        /// Set only by SetServerCacheHandler. AddToList, UpdateInList, RemoveFromList and an
        /// announcing ClearCache dereference it for model and experience entries, so it must be set
        /// before those run.
        /// </summary>
        protected ServerCacheHandler _serverCacheHandler;

        [XmlIgnore]
        private readonly Dictionary<string, DataCachedFile> _cachedDataFiles = new Dictionary<string, DataCachedFile>();

        [XmlIgnore]
        private readonly Dictionary<string, MiscellaneousCachedFile> _cachedMiscFiles = new Dictionary<string, MiscellaneousCachedFile>();
        
        [XmlIgnore]
        private readonly Dictionary<string, ModelCachedFile> _cachedModelFiles = new Dictionary<string, ModelCachedFile>();

        [XmlIgnore]
        private readonly Dictionary<string, ExperienceCachedFile> _cachedExperienceFiles = new Dictionary<string, ExperienceCachedFile>();
        
        [XmlIgnore]
        private readonly Dictionary<string, OutputCachedFile> _cachedOutputFiles = new Dictionary<string, OutputCachedFile>();

        /// <summary>
        /// Invoked after any change that should be persisted; the null-conditional calls mean
        /// changes are simply not saved while it is unset.
        /// </summary>
        private System.Action _onCachedFileListingChanged;

        private string _serverCacheName = string.Empty;
        private readonly List<string> _alternativeCacheNames = new List<string>();
        /// <summary>
        /// Tracks whether _serverCacheName parsed as an IP address, so a later non-IP alias can
        /// take over the name.
        /// </summary>
        private bool _serverCacheNameIsIPFormat = false;


        /// <summary>
        /// Set up the serverCacheHandler and the array of cachedFiles if one doesn't already exist. Called after deserialising,
        /// or upon construction and the file doesn't exist.
        /// </summary>
        /// <param name="serverCacheHandler"></param>
        /// <param name="onCachedFileListingChanged"></param>
        public void SetServerCacheHandler( ServerCacheHandler serverCacheHandler, System.Action onCachedFileListingChanged )
        {
            _serverCacheHandler = serverCacheHandler;
            _onCachedFileListingChanged = onCachedFileListingChanged;
            
            // A fresh listing has no aliases, so there is no name to derive; otherwise the name is
            // rebuilt from the deserialised aliases.
            if (KnownAliases == null)
            {
                KnownAliases = new List<string>();
            }
            else
            {
                DetermineServerName();
            }
            
            // With no files listed there is nothing to index or check, so the method ends early.
            if (CachedFiles == null)
            {
                CachedFiles = new List<CachedFile>();
                return;
            }

            EstablishDataLists();
            // Passing false means the change callback only fires if some listed file turned out to
            // be missing from disk.
            SanitizeCachedListing(false);
        }


        public void AlterCachedFilesCachePaths(string oldCachePath, string newCachePath )
        {
            foreach( CachedFile file in CachedFiles )
            {
                // Replace swaps every occurrence of the old path text anywhere in the string, e.g.
                // old "C:/cache/A", new "C:/cache/B" turns "C:/cache/A/x.dat" into
                // "C:/cache/B/x.dat".
                file.FilePath = file.FilePath.Replace( oldCachePath, newCachePath );
            }

            // ClearDataLists empties only the model, experience and output dictionaries before
            // re-adding every file; each model and experience re-added raises its listing-changed
            // action.
            ClearDataLists();
            EstablishDataLists();
        }


        public void AddServerCacheAlias( string serverAlias )
        {
            if (KnownAliases == null)
            {
                KnownAliases = new List<string>();
            }

            // Duplicate aliases are ignored, so only a genuinely new alias can change the name or
            // trigger a save.
            if( !KnownAliases.Contains( serverAlias ) )
            {
                KnownAliases.Add( serverAlias );
                CheckServerNameSuitability( serverAlias );
                _onCachedFileListingChanged?.Invoke();
            }
        }


        public List<CachedFile> GetListOfAllCachedFiles()
        {
            if (CachedFiles == null)
            {
                return new List<CachedFile>();
            }
            // Entries whose files have gone from disk are removed first; the returned list is the
            // live instance, so callers see later changes to it.
            SanitizeCachedListing();
            return CachedFiles;
        }


        public void GetTotals( out int fileCount, out int size )
        {
            long totalFileSize = 0;
            fileCount = 0;

            if( CachedFiles != null )
            {
                foreach( CachedFile file in CachedFiles )
                {
                    totalFileSize += file.FileSize;
                }
                // The count is the list length, including any entry whose file is already gone,
                // since no sanitising happens here.
                fileCount = CachedFiles.Count;
            }
            // Bytes are converted to KiB and rounded up: files of 1000 and 100 bytes total 1100,
            // and 1100 / 1024 ≈ 1.07 gives 2; an empty listing gives 0.
            size = Mathf.CeilToInt( totalFileSize / 1024f );
        }


        public void AddCachedFile( CachedFile cachedFile )
        {
            if (CachedFiles == null)
            {
                CachedFiles = new List<CachedFile>();
            }

            // Presence is decided by Guid within the dictionary for the file's type, not by
            // searching the list.
            if( CachedFilePresentInListing( cachedFile ) )
            {
                // An existing entry is replaced in place rather than added again, so the list
                // holds one entry per Guid.
                UpdateInList( cachedFile );
            }
            else
            {
                CachedFiles.Add( cachedFile );
                AddToList( cachedFile );
            }
            // Fires for both add and update, so every call results in a save request.
            _onCachedFileListingChanged?.Invoke();
        }


        public void RemoveCachedFile( CachedFile cachedFile )
        {
            if (CachedFiles == null)
            {
                return;
            }

            // The list removal uses the list's equality for CachedFile, while the dictionaries are
            // cleared by Guid.
            RemoveFromList( cachedFile );
            _onCachedFileListingChanged?.Invoke();
        }


        public virtual void ClearCache( bool announceCacheChanges=true )
        {
            // The data and miscellaneous dictionaries are cleared here directly because
            // ClearDataLists only covers the other three.
            CachedFiles.Clear();
            _cachedDataFiles.Clear();
            _cachedMiscFiles.Clear();
            
            // Counts are captured before ClearDataLists empties the dictionaries; otherwise the
            // announcements below could never tell that anything was removed.
            bool modelsListingAltered = _cachedModelFiles.Count > 0 || _cachedOutputFiles.Count > 0;
            bool experiencesListingAltered = _cachedExperienceFiles.Count > 0;

            ClearDataLists();

            // With announceCacheChanges false the listing is emptied without notifying listeners
            // or requesting a save.
            if (announceCacheChanges)
            {
                if (modelsListingAltered)
                {
                    _serverCacheHandler.CachedModelListingChanged?.Invoke();
                }

                if (experiencesListingAltered)
                {
                    _serverCacheHandler.CachedExperienceListingChanged?.Invoke();
                }

                _onCachedFileListingChanged?.Invoke();
            }
        }


        public CADFile GetModelByID(string id)
        {
            // Dictionary.ContainsKey throws ArgumentNullException for a null id; an unknown id
            // returns null.
            if (_cachedModelFiles.ContainsKey(id))
            {
                return _cachedModelFiles[id].CADFile;
            }
            return null;
        }


        public virtual CachedFile GetCachedFileByID( CachedFileType cachedFileType, string id )
        {
            CachedFile returnCachedFile = null;
            // Each type has its own dictionary, so the same id can exist under different types; an
            // unlisted type leaves the result null.
            switch (cachedFileType)
            {
                case CachedFileType.Data:
                    if (_cachedDataFiles.ContainsKey(id))
                    {
                        returnCachedFile = _cachedDataFiles[id];
                    }
                    break;
                case CachedFileType.Miscellaneous:
                    if (_cachedMiscFiles.ContainsKey(id))
                    {
                        returnCachedFile = _cachedMiscFiles[id];
                    }
                    break;
                case CachedFileType.Model:
                    if (_cachedModelFiles.ContainsKey(id))
                    {
                        returnCachedFile = _cachedModelFiles[id];
                    }
                    break;
                case CachedFileType.Experience:
                    if (_cachedExperienceFiles.ContainsKey(id))
                    {
                        returnCachedFile = _cachedExperienceFiles[id];
                    }
                    break;
                case CachedFileType.Output:
                    if (_cachedOutputFiles.ContainsKey(id))
                    {
                        returnCachedFile = _cachedOutputFiles[id];
                    }
                    break;
            }

            return returnCachedFile;
        }


        public virtual bool GetCachedStatus( CachedFileType cachedFileType, string id )
        {
            // Same lookup as GetCachedFileByID, but reports only whether the id is listed, not
            // whether its file is still on disk.
            switch (cachedFileType)
            {
                case CachedFileType.Data:
                    if (_cachedDataFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                case CachedFileType.Miscellaneous:
                    if (_cachedMiscFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                case CachedFileType.Model:
                    if (_cachedModelFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                case CachedFileType.Experience:
                    if (_cachedExperienceFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                case CachedFileType.Output:
                    if (_cachedOutputFiles.ContainsKey(id))
                    {
                        return true;
                    }
                    break;
                default:
                    break;
            }
            return false;
        }


        /// <summary>
        /// Returns all CAD models present within the servers cache.
        /// </summary>
        /// <returns></returns>
        public List<ModelCachedFile> GetCachedModels()
        {
            // Returns a new list each call, so callers can change it freely; order follows
            // dictionary enumeration.
            return _cachedModelFiles.Values.ToList();
        }


        /// <summary>
        /// Returns all Experiences present within the servers cache.
        /// </summary>
        /// <returns></returns>
        public List<ExperienceCachedFile> GetCachedExperiences( bool onlySelectableExperiences )
        {
            if (!onlySelectableExperiences)
            {
                return _cachedExperienceFiles.Values.ToList();
            }
            else
            {
                List<ExperienceCachedFile> experiences = new List<ExperienceCachedFile>();
                foreach( ExperienceCachedFile cachedExperience in _cachedExperienceFiles.Values)
                {
                    // Entries whose Experience is null are skipped, as are those not
                    // user-selectable.
                    if(cachedExperience.Experience != null && cachedExperience.Experience.IsUserSelectable)
                    {
                        experiences.Add(cachedExperience);
                    }
                }
                return experiences;
            }
        }


        protected virtual void ClearDataLists()
        {
            _cachedModelFiles.Clear();
            _cachedExperienceFiles.Clear();
            _cachedOutputFiles.Clear();
        }


        /// <summary>
        /// Only safe when CachedFiles is non-null; both callers run after that is ensured.
        /// </summary>
        private void EstablishDataLists()
        {
            foreach (CachedFile file in CachedFiles)
            {
                AddToList(file);
            }
        }


        private void DetermineServerName()
        {
            foreach( string alias in KnownAliases )
            {
                CheckServerNameSuitability( alias );
            }
        }


        private void CheckServerNameSuitability( string serverCacheName )
        {
            // The parsed address is discarded; only whether the alias is an IP address matters.
            bool aliasIsIPAddress = IPAddress.TryParse( serverCacheName, out _ );
            
            // Still establishing the name, so just set it.
            if( _serverCacheName == string.Empty )
            {
                _serverCacheName = serverCacheName;
                _serverCacheNameIsIPFormat = aliasIsIPAddress;
                return;
            }

            // We're already dealing with a named cache, or the alias is just another IP address.
            if( !_serverCacheNameIsIPFormat || aliasIsIPAddress )
            {
                _alternativeCacheNames.Add( serverCacheName );
                return;
            }

            // So our cache name was an IP format, but this alias is a proper name, so prefer it.
            _alternativeCacheNames.Add( _serverCacheName );
            _serverCacheName = serverCacheName;
            _serverCacheNameIsIPFormat = aliasIsIPAddress;
        }


        protected virtual void SanitizeCachedListing( bool cacheAltered=false )
        {
            // Walks backwards because RemoveFromList removes from CachedFiles, which would shift
            // later indices if walking forwards.
            for (int i = CachedFiles.Count - 1; i >= 0; i--)
            {
                if (!CachedFileExists(CachedFiles[i].FilePath))
                {
                    RemoveFromList(CachedFiles[i]);
                    cacheAltered = true;
                }
            }

            // A caller can pass true to force the change callback even when nothing was removed
            // here.
            if (cacheAltered)
            {
                _onCachedFileListingChanged?.Invoke();
            }
        }


        private bool CachedFileExists( string cachedFilePath )
        {
            return File.Exists( cachedFilePath );
        }


        protected virtual bool CachedFilePresentInListing( CachedFile cachedFile )
        {
            // The Guid is the key in every dictionary; the FileType chooses which dictionary is
            // checked.
            string cachedKey = cachedFile.Guid;
            switch (cachedFile.FileType)
            {
                case CachedFileType.Data:
                    return _cachedDataFiles.ContainsKey(cachedKey);
                case CachedFileType.Miscellaneous:
                    return _cachedMiscFiles.ContainsKey(cachedKey);
                case CachedFileType.Model:
                    return _cachedModelFiles.ContainsKey(cachedKey);
                case CachedFileType.Experience:
                    return _cachedExperienceFiles.ContainsKey(cachedKey);
                case CachedFileType.Output:
                    return _cachedOutputFiles.ContainsKey(cachedKey);
                default:
                    return false;
            }
        }


        protected virtual void AddToList( CachedFile cachedFile )
        {
            string cachedKey = cachedFile.Guid;
            switch (cachedFile.FileType)
            {
                case CachedFileType.Data:
                    // The as-cast relies on FileType matching the object's subclass; otherwise the
                    // stored value is null.
                    if (!_cachedDataFiles.TryAdd(cachedKey, cachedFile as DataCachedFile))
                    {
                        Debug.LogWarning($"[CACHE] duplicate data found for {cachedFile.FileName}, ID={cachedKey}");
                    }
                    break;
                case CachedFileType.Miscellaneous:
                    if (!_cachedMiscFiles.TryAdd(cachedKey, cachedFile as MiscellaneousCachedFile))
                    {
                        Debug.LogWarning($"[CACHE] duplicate miscellaneous file found for {cachedFile.FileName}, ID={cachedKey}");
                    }
                    break;
                case CachedFileType.Model:
                    // TryAdd keeps the first entry for a Guid; the listing-changed action only
                    // fires when a model is actually added.
                    if (_cachedModelFiles.TryAdd(cachedKey, cachedFile as ModelCachedFile))
                    {
                        _serverCacheHandler.CachedModelListingChanged?.Invoke();
                    }
                    else
                    {
                        Debug.LogWarning($"[CACHE] duplicate model found for {cachedFile.FileName}, ID={cachedKey}");
                    }
                    break;
                case CachedFileType.Experience:
                    // As for models: a duplicate Guid is logged and the first experience kept,
                    // with no action raised.
                    if (_cachedExperienceFiles.TryAdd(cachedKey, cachedFile as ExperienceCachedFile))
                    {
                        _serverCacheHandler.CachedExperienceListingChanged?.Invoke();
                    }
                    else
                    {
                        Debug.LogWarning($"[CACHE] duplicate experience found for {cachedFile.FileName}, ID={cachedKey}");
                    }
                    break;
                case CachedFileType.Output:
                    if (!_cachedOutputFiles.TryAdd(cachedKey, cachedFile as OutputCachedFile))
                    {
                        Debug.LogWarning($"[CACHE] duplicate output found for {cachedFile.FileName}, ID={cachedKey}");
                    }
                    break;
            }
        }


        protected virtual void UpdateInList( CachedFile cachedFile )
        {
            string cachedKey = cachedFile.Guid;
            // Replaces the first list entry with the same Guid, whatever its type, so the list
            // keeps its order.
            for (int i = 0; i < CachedFiles.Count; i++)
            {
                if (CachedFiles[i].Guid == cachedKey)
                {
                    CachedFiles[i] = cachedFile;
                    break;
                }
            }

            switch (cachedFile.FileType)
            {
                case CachedFileType.Data:
                    if (_cachedDataFiles.ContainsKey(cachedKey))
                    {
                        _cachedDataFiles[cachedKey] = cachedFile as DataCachedFile;
                    }
                    break;
                case CachedFileType.Miscellaneous:
                    if (_cachedMiscFiles.ContainsKey(cachedKey))
                    {
                        _cachedMiscFiles[cachedKey] = cachedFile as MiscellaneousCachedFile;
                    }
                    break;
                case CachedFileType.Model:
                    if (_cachedModelFiles.ContainsKey(cachedKey))
                    {
                        _cachedModelFiles[cachedKey] = cachedFile as ModelCachedFile;
                    }
                    // The model listing-changed action fires even when the key was not in the
                    // dictionary.
                    _serverCacheHandler.CachedModelListingChanged?.Invoke();
                    break;
                case CachedFileType.Experience:
                    if (_cachedExperienceFiles.ContainsKey(cachedKey))
                    {
                        _cachedExperienceFiles[cachedKey] = cachedFile as ExperienceCachedFile;
                    }
                    // As for models, the experience action fires whether or not the key was
                    // present.
                    _serverCacheHandler.CachedExperienceListingChanged?.Invoke();
                    break;
                case CachedFileType.Output:
                    if (_cachedOutputFiles.ContainsKey(cachedKey))
                    {
                        _cachedOutputFiles[cachedKey] = cachedFile as OutputCachedFile;
                    }
                    break;
            }
        }


        protected virtual void RemoveFromList( CachedFile cachedFile )
        {
            // Removal from the list is skipped when the entry is absent, but the dictionary
            // removal below still runs by Guid.
            if (CachedFiles.Contains(cachedFile))
            {
                CachedFiles.Remove(cachedFile);
            }

            switch (cachedFile.FileType)
            {
                case CachedFileType.Data:
                    _cachedDataFiles.Remove(cachedFile.Guid);
                    break;
                case CachedFileType.Miscellaneous:
                    _cachedMiscFiles.Remove(cachedFile.Guid);
                    break;
                case CachedFileType.Model:
                    _cachedModelFiles.Remove(cachedFile.Guid);
                    // The action fires even when no model with this Guid was listed.
                    _serverCacheHandler.CachedModelListingChanged?.Invoke();
                    break;
                case CachedFileType.Experience:
                    _cachedExperienceFiles.Remove(cachedFile.Guid);
                    _serverCacheHandler.CachedExperienceListingChanged?.Invoke();
                    break;
                case CachedFileType.Output:
                    _cachedOutputFiles.Remove(cachedFile.Guid);
                    break;
            }
        }
    }
}
