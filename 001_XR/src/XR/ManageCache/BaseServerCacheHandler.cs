using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using XR.External;
using XR.General;

namespace XR.ManageCache
{
    /// <summary>
    /// This class provides handling of caching files for any particular server known.
    /// </summary>
    public class BaseServerCacheHandler
    {
        public string ServerIdentifier => _serverName;

        public Guid ServerID => _serverCachedFileListing.ServerID;
        public string ServerName => _serverCachedFileListing.ServerCacheName;
        public List<string> AlternativeServerNames => _serverCachedFileListing.AlternativeServerCacheNames;
        public string Checksum => _checksum;
        /// <summary>
        /// Only the listing's own CachedFiles decides this; the loose projects, models, guides and
        /// panoramas files in the cache root are not counted.
        /// </summary>
        public bool HasCachedData => _serverCachedFileListing != null && _serverCachedFileListing.CachedFiles != null && _serverCachedFileListing.CachedFiles.Count > 0;
        public bool HasCachedGuides => File.Exists( _guidesFile );
        /// <summary>
        /// The models file alone is not enough; a checksum must also be held, and ClearCache
        /// empties it, so a cleared cache reports no models even if the file reappears.
        /// </summary>
        public bool HasCachedModels => File.Exists( _modelsFile ) && !string.IsNullOrEmpty( _checksum );
        public bool HasCachedProjects => File.Exists( _projectsFile );
        public bool HasCachedPanoramics => File.Exists( _panoramasFile );

        public string CachePath => _cachePath;
        public string PersistentDataPath => _persistentDataPath;
        public string ProjectsFile => _projectsFile;
        public string ModelsFile => _modelsFile;
        public string GuidesFile => _guidesFile;
        public string PanoramasFile => _panoramasFile;

        protected ServerCachedFileListing _serverCachedFileListing;
        private ServerCacheFileWriter _serverCacheWriter;

        private readonly string _serverName = "";
        private string _cachePath = "";
        private string _persistentDataPath = "";
        private string _projectsFile = "";
        private string _modelsFile = "";
        private string _guidesFile = "";
        private string _panoramasFile = "";
        private string _modelsDataChecksumFile = "";
        private string _cachedUnderstandingFile = "";
        private string _checksum = string.Empty;

        public Action CachedModelListingChanged;
        public Action CachedExperienceListingChanged;
        public Action CachedGuideListingChanged;
        public Action CachedPanoramicListingChanged;
        public Action CachedScanListingChanged;


        /// <summary>
        /// Opens an existing cache folder. A listing read from disk with an empty ServerID gets a
        /// fresh Guid, which is saved straight away so it stays the same on later runs.
        /// </summary>
        public BaseServerCacheHandler(string serverCachePath, string serverPersistentDataPath)
        {
            InitialiseServerCacheHandler(serverCachePath, serverPersistentDataPath);
            
            // The null check guards against the listing being absent.
            if (_serverCachedFileListing != null && _serverCachedFileListing.ServerID == Guid.Empty)
            {
                _serverCachedFileListing.ServerID = Guid.NewGuid();
                UpdateCachedUnderstandingFile();
            }
        }


        /// <summary>
        /// Opens or creates the cache for a server that has just been identified. This assumes the
        /// listing exists after initialising; an unreadable file is replaced by an empty listing.
        /// </summary>
        public BaseServerCacheHandler(string serverCachePath, Guid serverID, string serverAlias, string serverPersistentDataPath)
        {
            InitialiseServerCacheHandler(serverCachePath, serverPersistentDataPath);
            _serverCachedFileListing.ServerID = serverID;
            AddServerCacheAlias(serverAlias);
        }


        /// <summary>
        /// A folder counts as a server cache only by the presence of its listing file, so a folder
        /// whose listing was deleted is no longer recognised.
        /// </summary>
        public static bool IsServerCache(string serverCachePath)
        {
            string understandingFile = Path.Combine(serverCachePath, "cachedUnderstanding.dat");
            return File.Exists(understandingFile);
        }


        /// <summary>
        /// Paths are recomputed and the cached file paths rewritten before the directories move.
        /// The listing is then saved through the writer under the new name, because the old file
        /// has moved with its folder.
        /// </summary>
        public void AlterServerCache(Guid newServerID, string newServerCachePath, string newServerPersistentDataPath)
        {
            string oldServerCachePath = _cachePath;
            string oldServerPersistentDataPath = _persistentDataPath;

            _cachePath = newServerCachePath;
            _persistentDataPath = newServerPersistentDataPath;
            _serverCachedFileListing.ServerID = newServerID;

            SetFilePaths();
            // This is a plain string replace on each path. If the old path text also appears
            // deeper in a path, that part is rewritten too.
            _serverCachedFileListing.AlterCachedFilesCachePaths(oldServerCachePath, _cachePath);

            if (Directory.Exists(oldServerCachePath))
            {
                // When the path is unchanged, Move is skipped, because moving a directory onto
                // itself throws.
                if (oldServerCachePath != _cachePath)
                {
                    Directory.Move(oldServerCachePath, _cachePath);
                }
            }
            else
            {
                Directory.CreateDirectory(_cachePath);
            }

            if (Directory.Exists(oldServerPersistentDataPath))
            {
                if (oldServerPersistentDataPath != _persistentDataPath)
                {
                    Directory.Move(oldServerPersistentDataPath, _persistentDataPath);
                }
            }
            else
            {
                Directory.CreateDirectory(_persistentDataPath);
            }

            // The writer must know the new path before the save below queues text; otherwise the
            // text could be written to the old location.
            _serverCacheWriter.AlterCacheUnderstandingFilePath(_cachedUnderstandingFile);
            UpdateCachedUnderstandingFile();
        }


        public void AddServerCacheAlias(string serverAlias)
        {
            _serverCachedFileListing.AddServerCacheAlias(serverAlias);
        }


        /// <summary>
        /// Matching is exact and case-sensitive, so "Server" and "server" are different aliases.
        /// </summary>
        public bool ServerCacheHasAlias(string serverAlias)
        {
            if (_serverCachedFileListing.KnownAliases.Contains(serverAlias))
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        public List<CachedFile> GetListOfAllCachedFiles()
        {
            return _serverCachedFileListing == null ? new List<CachedFile>() : _serverCachedFileListing.GetListOfAllCachedFiles();
        }


        public void ClearCache(bool announceCacheChanges=true)
        {
            // can't just delete the cache directory, as cachedUnderstanding.dat resides in the root path, + concurrency lock issue
            DirectoryInfo directory = new DirectoryInfo( _cachePath );
            // Each delete failure is logged and skipped, so a locked file does not stop the rest
            // of the cache from being cleared.
            foreach( FileInfo curFile in directory.GetFiles() )
            {
                try
                {
                    curFile.Delete();
                }
                catch( Exception ex )
                {
                    UnityEngine.Debug.LogError( "Exception deleting file in cache: " + ex );
                }
            }

            foreach( DirectoryInfo directorySearch in new DirectoryInfo( _cachePath ).GetDirectories() )
            {
                // NOTE: Some anti-virus sotwares will be locking any new directories as soon as created for a period of time during antivirus-scan.
                // There for deleting the directories will fail with UnauthorizedAccessException excpetion, so we need to catch it.
                // It happens mostly with any ThirdParty software that's used with the VR-Headset.

                try
                {
                    directorySearch.Delete( true );
                }
                catch( Exception ex )
                {
                    UnityEngine.Debug.LogError( "Exception deleting folder in cache: " + ex );
                }
            }

            // The checksum is cleared in memory and on disk, so HasCachedModels turns false until
            // UpdateChecksumValue is called again.
            _checksum = string.Empty;
            if (File.Exists(_modelsDataChecksumFile))
            {
                File.Delete(_modelsDataChecksumFile);
            }

            // This throws if no listing was ever created or read.
            _serverCachedFileListing.ClearCache(announceCacheChanges);
        }


        /// <summary>
        /// size is in kilobytes, rounded up. For example, two files of 1000 bytes each give 2000 /
        /// 1024 = 1.95, reported as 2.
        /// </summary>
        public void GetTotals(out int fileCount, out int size)
        {
            if (_serverCachedFileListing == null)
            {
                fileCount = 0;
                size = 0;
                return;
            }
            _serverCachedFileListing.GetTotals(out fileCount, out size);
        }


        /// <summary>
        /// The value is written to disk at once, so it survives a restart; an empty string is
        /// stored as an empty file.
        /// </summary>
        public void UpdateChecksumValue(string checksumValue)
        {
            _checksum = checksumValue;
            SaveModelDataChecksumStringToFile();
        }


        public string GetModelDataChecksumStringFromFile()
        {
            return File.Exists(_modelsDataChecksumFile) ? File.ReadAllText(_modelsDataChecksumFile) : string.Empty;
        }


        public void AddToCachedUnderstanding(CachedFile cachedFile)
        {
            // This creates and saves an empty listing first if none exists.
            CreateServerCachedFileListing();
            _serverCachedFileListing.AddCachedFile(cachedFile);
        }


        public void RemoveFromCachedUnderstanding(CachedFile cachedFile)
        {
            if (_serverCachedFileListing == null)
            {
                return;
            }
            _serverCachedFileListing.RemoveCachedFile(cachedFile);
        }


        public External.CADFile GetModelByID(string id)
        {
            if (_serverCachedFileListing == null)
            {
                return null;
            }
            return _serverCachedFileListing.GetModelByID(id);
        }


        public CachedFile GetCachedFileByID(CachedFileType cachedFileType, string id)
        {
            if (_serverCachedFileListing == null)
            {
                return null;
            }

            return _serverCachedFileListing.GetCachedFileByID(cachedFileType, id);
        }


        public bool GetCachedStatus(CachedFileType cachedFileType, string id)
        {
            if (_serverCachedFileListing == null)
            {
                return false;
            }

            return _serverCachedFileListing.GetCachedStatus(cachedFileType, id);
        }


        /// <summary>
        /// Unlike the other lookups, this and GetCachedExperiences do not guard against a null
        /// listing.
        /// </summary>
        public CADFile[] GetCachedModels()
        {
            // Xml serialising arrays is a lot easier than serialising lists/dictionaries.
            List<ModelCachedFile> cachedModels = _serverCachedFileListing.GetCachedModels();
            CADFile[] models = new CADFile[cachedModels.Count];
            for (int i = 0; i < cachedModels.Count; i++)
            {
                models[i] = cachedModels[i].CADFile;
            }
            return models;
        }


        public Experience[] GetCachedExperiences()
        {
            // Xml serialising arrays is a lot easier than serialising lists/dictionaries.
            // Actually only send over the experiences that are user selectable, as to not perform unnecessary tasks on the client.
            List<ExperienceCachedFile> cachedExperiences = _serverCachedFileListing.GetCachedExperiences(true);
            // Only user-selectable experiences are returned. Each returned Experience object has
            // its AssociatedCADFile set in place, so the cached entry itself is changed.
            Experience[] experiences = new Experience[cachedExperiences.Count];
            for (int i = 0; i < cachedExperiences.Count; i++)
            {
                experiences[i] = cachedExperiences[i].Experience;
                experiences[i].AssociatedCADFile = cachedExperiences[i].CADFile;
            }
            return experiences;
        }


        /// <summary>
        /// SetFilePaths must run before the writer is built, since the writer captures the listing
        /// path. Directories are created before any listing is written into them.
        /// </summary>
        private void InitialiseServerCacheHandler(string serverCachePath, string serverPersistentDataPath)
        {
            _cachePath = serverCachePath;
            _persistentDataPath = serverPersistentDataPath;
            SetFilePaths();

            _serverCacheWriter = new ServerCacheFileWriter(_cachedUnderstandingFile);

            if (!Directory.Exists(_cachePath))
            {
                Directory.CreateDirectory(_cachePath);
            }

            if (!Directory.Exists(_persistentDataPath))
            {
                Directory.CreateDirectory(_persistentDataPath);
            }

            if (!File.Exists(_cachedUnderstandingFile))
            {
                CreateServerCachedFileListing();
            }
            else
            {
                // If the read fails, a new empty listing is created that overwrites the
                // unreadable file.
                ReadCachedUnderstandingFile();
            }
            
            _checksum = GetModelDataChecksumStringFromFile();
        }


        private void SetFilePaths()
        {
            _projectsFile = Path.Combine( _cachePath, "projects.dat" );
            _modelsFile = Path.Combine( _cachePath, "models.dat" );
            _guidesFile = Path.Combine( _cachePath, "guides.dat" );
            _panoramasFile = Path.Combine( _cachePath, "PanoramicPackages.dat" );
            _modelsDataChecksumFile = Path.Combine( _cachePath, "modelsCheck.dat" );
            _cachedUnderstandingFile = Path.Combine( _cachePath, "cachedUnderstanding.dat" );
        }


        private void CreateServerCachedFileListing()
        {
            if (_serverCachedFileListing != null)
            {
                return;
            }
            _serverCachedFileListing = new ServerCachedFileListing();
            // The cast gives null unless this object is a ServerCacheHandler. The listing then
            // dereferences that handler when raising model or experience change events.
            _serverCachedFileListing.SetServerCacheHandler(this as ServerCacheHandler, UpdateCachedUnderstandingFile);
            UpdateCachedUnderstandingFile();
        }


        private void ReadCachedUnderstandingFile()
        {
            _serverCachedFileListing = null;
            try
            {
                if (File.Exists(_cachedUnderstandingFile))
                {
                    // Note that the cachedUnderstanding.dat is written through the threaded writer (see ServerCacheFileWriter).
                    // Reason for doing so in the first place is due to large cache understanding files, which basically provides the client
                    // seemingly hanging during downloading of large amounts of files.

                    XmlSerializer cacheSerialiser     = new XmlSerializer(typeof(ServerCachedFileListing));
                    // FileShare.Read lets this open while others are reading; the writer's own
                    // open of the file can still fail during this time.
                    FileStream    understandingStream = new FileStream(_cachedUnderstandingFile, FileMode.Open, FileAccess.Read, FileShare.Read);

                    FileInfo        understandingFileInfo = new FileInfo(_cachedUnderstandingFile);
                    using (ProgressStream understandingProgress = new ProgressStream(understandingStream, understandingFileInfo.Length))
                    {
                        _serverCachedFileListing = (ServerCachedFileListing)cacheSerialiser.Deserialize(understandingProgress);
                        _serverCachedFileListing.SetServerCacheHandler(this as ServerCacheHandler, UpdateCachedUnderstandingFile);
                    }
                }
            }
            catch (Exception)
            {
                // Error occurred deserialising cache. This will be a result of a change in the ServerCache structure.
                // A new empty listing is created in its place.
                CreateServerCachedFileListing();
            }
        }


        /// <summary>
        /// Serialisation happens on the calling thread. Only the resulting text goes to the
        /// background writer, and newer text replaces any that has not yet been written.
        /// </summary>
        private void UpdateCachedUnderstandingFile()
        {
            try
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // The empty namespace mapping is created but not passed to Serialize, so it has no
                // effect on the output.
                ns.Add("", "");

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(ServerCachedFileListing));
                using (Utf8StringWriter textWriter = new Utf8StringWriter())
                {
                    xmlSerializer.Serialize(textWriter, _serverCachedFileListing);
                    _serverCacheWriter.WriteToCacheUnderstanding(textWriter.ToString());
                }
            }
            catch (Exception)
            {
                // Error occurred serialising cache. This will be a result of a change in the ServerCache structure.
                // The cache understanding will be updated fully when the file is next read.
            }
        }


        private void SaveModelDataChecksumStringToFile()
        {
            File.WriteAllText( _modelsDataChecksumFile, _checksum );
        }
    }
}
