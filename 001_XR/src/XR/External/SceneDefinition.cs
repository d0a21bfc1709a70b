using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace XR.External
{
    /// <summary>
    /// Scene representation to allow us to either load a scene asset working from an asset path, or built in path.
    /// </summary>
    [System.Serializable]
    public class SceneDefinition
    {
        /// <summary>
        /// Display name, which we can use as well to load the asset.
        /// </summary>
        public string Name;
    }

    /// <summary>
    /// A World Scene wraps up the world scene data, its associated metadata and a location to further qualify its origin
    /// </summary>
    [System.Serializable]
    public class WorldSceneDefinition : SceneDefinition
    {
        /// <summary>
        /// Extensions are added to ScenePathNoExtension to form the scene, metadata and thumbnail
        /// paths.
        /// </summary>
        public const string WORLD_SCENE_FILE_EXTENSION = ".tsScene";
        public const string WORLD_SCENE_METADATA_FILE_EXTENSION = ".tsSceneData";

        /// <summary>
        /// The containing folder path - as supplied at construction, or the complete scene file spec
        /// </summary>
        public string ContainingFolderPath;

        /// <summary>
        /// For example folder "C:/Scenes" and name "Hall" give "C:/Scenes/Hall.tsScene".
        /// </summary>
        public string SceneFilePath => ScenePathNoExtension + WORLD_SCENE_FILE_EXTENSION;

        public long FileSize = 0;

        /// <summary>
        /// The filepath/name of the found file - not serializable!
        /// </summary>
        private string ScenePathNoExtension;
        
        /// <summary>
        /// The location that the world scene resolved from, restricted to enum type
        /// </summary>
        public WorldSceneFileLocation LocationType;

        /// <summary>
        /// The Scene Image, passable to a image component sprite.
        /// </summary>
        public Sprite ImageSprite;

        public WorldSceneMetaData MetaData;

        /// <summary>
        /// Constructs a Scene File object. Constructors paramater file path must be containing folder, and the
        /// filename must not be NULL, or this will throw an exception
        /// </summary>
        /// <param name="containingFolderPath"></param>
        /// <param name="fileName"></param>
        /// <param name="locationType"></param>
        public WorldSceneDefinition(string containingFolderPath, string fileName, WorldSceneFileLocation locationType)
        {
            // Any extension on fileName is dropped, so passing "Hall.tsScene" or "Hall" gives the
            // same paths.
            Name = Path.GetFileNameWithoutExtension(fileName);
            ContainingFolderPath = containingFolderPath;
            ScenePathNoExtension = Path.Combine(ContainingFolderPath, Name);
            LocationType = locationType;
            // Reads the file at construction; FileInfo.Length throws if the .tsScene file does not
            // exist.
            FileSize = new FileInfo(SceneFilePath).Length;
        }

        public bool HasImage => ImageSprite != null;

        /// <summary>
        /// Will check for any common image formats, matching the containing folder and filename and assign it from disk.
        /// </summary>
        public void FindLinkedThumbnail()
        {
            // Checked in order png, jpg, jpeg; the first match wins and the rest are ignored.
            if (System.IO.File.Exists(ScenePathNoExtension + ".png"))
            {
                ImageSprite = UnityHelpers.GetSpriteFromImageFile(ScenePathNoExtension + ".png");
            }
            else if (System.IO.File.Exists(ScenePathNoExtension + ".jpg"))
            {
                ImageSprite = UnityHelpers.GetSpriteFromImageFile(ScenePathNoExtension + ".jpg");
            }
            else if (System.IO.File.Exists(ScenePathNoExtension + ".jpeg"))
            {
                ImageSprite = UnityHelpers.GetSpriteFromImageFile(ScenePathNoExtension + ".jpeg");
            }
            else
            {
                // Clears any earlier sprite when no thumbnail is found.
                ImageSprite = null;
            }
        }

        public string GetDisplayName()
        {
            // Metadata display name is preferred; Name is the fallback when metadata is absent or
            // its name is empty.
            if (this.MetaData!=null && !string.IsNullOrEmpty(this.MetaData.DisplayName))
                return this.MetaData.DisplayName;

            return this.Name;
        }

        /// <summary>
        /// Loads linked scene meta data. ScenefilePath property must be valid, and perform a test if .tsSceneData of same name exists.
        /// </summary>
        public void GetLinkedMetaData()
        {
            string metaFilePath = ScenePathNoExtension + WORLD_SCENE_METADATA_FILE_EXTENSION;
            // No metadata file leaves MetaData unchanged, possibly null.
            if (System.IO.File.Exists(metaFilePath))
            {
                // deserialize world scene date 
                XmlSerializer reader = new XmlSerializer(typeof(WorldSceneMetaData));
                using (ProgressStream fs = new ProgressStream(new FileStream(metaFilePath, FileMode.Open, FileAccess.Read, FileShare.Read), new FileInfo(metaFilePath).Length))
                using (XmlReader xmlReader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    this.MetaData = (WorldSceneMetaData)reader.Deserialize(xmlReader);
                    // Initialise must run after deserializing, before MetaData is used.
                    this.MetaData.Initialise();
                }
            }
        }

        public string GetLocationTypeString()
        {
            switch (LocationType)
            {
                case WorldSceneFileLocation.BuildAdjacent:
                    return "App Data Folder";
                case WorldSceneFileLocation.EnvVar:
                    return "Environment Variable Folder";
                case WorldSceneFileLocation.PlatformSpecific:
                    return "Platform Specific Folder";
                case WorldSceneFileLocation.XRCommon:
                    return "XR Common Folder";
                default:
                    return "Unknown Location";
            }
        }
    }
}
