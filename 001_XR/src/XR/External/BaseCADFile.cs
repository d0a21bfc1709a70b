using System;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;
using XRServer;

namespace XR.External
{
    /// <summary>
    /// XR Model Listing design, which equates to a Onenote page listing for CAD files and elements.
    /// Not serializable to C# per XML structure so we can't import it - ModelListingCADFile was incorrectly derived from this
    /// </summary>
    public abstract class BaseCADFile : ModelListingSelectable, System.IEquatable<CADFile>
    {
        /// <summary>
        /// Renderer recommendation key whose value is parsed into AxisRotation.
        /// </summary>
        private const string PROPERTY_ROTATION = "Axis Rotation";

        public BaseCADFile(Guid id, string name, DateTime modifiedDate, long size, RendererRecommendation[] rendererRecommendations, CADFile baseModelCADFile = null)
        {
            Id = id;
            Name = name;
            ModifiedDate = modifiedDate;
            FileSize = size;
            BaseModelCADFile = baseModelCADFile;
            RendererRecommendations = rendererRecommendations;
        }

        public BaseCADFile()
        {
        }

        public Guid Id;
        public string Name;
        public byte[] Image;
        public long FileSize;

        public Guid GuideId;
        public string CintooId;

        /// <summary>
        /// Read from whichever information is stored locally (ie. CAD files, authored data)
        /// </summary>
        [XmlElement(DataType = "dateTime")]
        public DateTime ModifiedDate;

        [XmlArray("ArrayOfExperience"), XmlArrayItem("Experience")]
        public Experience[] Experiences;

        [XmlArray("ArrayOfRendererRecommendation"), XmlArrayItem("RendererRecommendation")]
        public RendererRecommendation[] RendererRecommendations;

        [XmlArray("ArrayOfOutput"), XmlArrayItem("Outputs")]
        public Output[] Outputs;

        /// <summary>
        /// The containing folder, as text - string value maps to the FolderID, where public & private folders are '*' and profile name respectively.
        /// </summary>
        public string Folder;

        /// <summary>
        /// Holds the folder lookup ID of the containing folder, which may be '*' or '' - see folder utility.
        /// </summary>
        public Guid FolderId;

        /// <summary>
        /// Indicates this is a posed model - used in cai model handling/selection
        /// </summary>
        [XmlIgnore]
        public bool IsPosedModel = false;

        /// <summary>
        /// For holding the desired unity unit scale of a model
        /// </summary>
        [XmlIgnore]
        public float UnitScale { get; set; } = 0.001f;

        [XmlIgnore]
        public float Diameter { get; set; } = 1f;

        /// <summary>
        /// only used by posed models: transform that is the same as original CAD file to calc posed models delta transform.
        /// Also used for spawning base models for output sliced models
        /// </summary>
        [XmlIgnore]
        public GameObject PosedModelObject;
        [XmlIgnore]
        public CADFile BaseModelCADFile;

        private Quaternion _axisRotation = Quaternion.identity;

        /// <summary>
        /// -1 means no progress reported yet; 1 means fully cached.
        /// </summary>
        protected float _downloadToCacheProgress = -1f;
        public float DownloadToCacheProgress => _downloadToCacheProgress;

        public bool HasImage => Image != null && Image.Length > 0;

        public bool HasAnimationExperience
        {
            get
            {
                if (Experiences != null && Experiences.Length > 0)
                {
                    foreach (Experience e in Experiences)
                    {
                        // Matches by experience Name, not ExperienceType.
                        if (e.Name == "Animation")
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        private Sprite _sprite = null;
        [XmlIgnore]
        public Sprite ImageSprite
        {
            get
            {
                if (_sprite == null && HasImage)
                {
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the image's
                    // dimensions.
                    Texture2D tex = new Texture2D(2, 2);
                    tex.filterMode = FilterMode.Point;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    _ = tex.LoadImage(Image);
                    // Built once and cached; setting ImageSprite replaces the cache, and setting
                    // it to null rebuilds it from Image on the next read.
                    _sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), new Vector2(0.0f, 0.0f));
                }
                return _sprite;
            }
            set
            {
                _sprite = value;
            }
        }

        public string GetProperty(string rendererRecommendationKey)
        {
            if (RendererRecommendations != null)
            {
                for (int i = 0; i < RendererRecommendations.Length; i++)
                {
                    // Returns the first entry with the key; null means no recommendations or no
                    // match.
                    if (RendererRecommendations[i].Name == rendererRecommendationKey)
                        return RendererRecommendations[i].Value;
                }
            }

            return null;
        }

        private bool _hasAxisRotation = false;
        [XmlIgnore]
        public Quaternion AxisRotation
        {
            get
            {
                if (!_hasAxisRotation)
                {
                    // Flagged before parsing, so a missing value is never looked up again and
                    // later changes to RendererRecommendations are not seen.
                    _hasAxisRotation = true;
                    string value = GetProperty(PROPERTY_ROTATION);
                    if (!string.IsNullOrEmpty(value))
                    {
                        // The value is read as Euler angles in degrees, for example "0,90,0" turns
                        // 90 degrees around Y.
                        _axisRotation = Quaternion.Euler(value.ToVector3());
                    }
                }

                return _axisRotation;
            }
        }

        public override EModelListingSelectableType SelectableType => EModelListingSelectableType.CADFile;

        public bool Equals(CADFile other)
        {
            if (other == null)
            {
                return false;
            }

            // Posed models compare by Name only when both sides are posed; otherwise by Id.
            if (this.IsPosedModel && other.IsPosedModel)
            {
                return Name.Equals(other.Name);
            }

            return this.Id.Equals(other.Id);
        }

        public void SetExperienceReferences()
        {
            if (Experiences != null)
            {
                foreach (Experience experience in Experiences)
                {
                    // The cast throws if this instance is not a CADFile.
                    experience.AssociatedCADFile = (CADFile)this;
                }
            }
        }

        public int GetUngroupIndexForCADFile()
        {
            if (Experiences != null)
            {
                for (int i = 0; i < Experiences.Length; ++i)
                {
                    // Case-insensitive match; -1 means no "ungroup" experience.
                    if (Experiences[i].Name.ToLower() == "ungroup")
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        public Experience GetExperienceByName(string name)
        {
            // Returns null if Experiences is null, like GetUngroupIndexForCADFile.
            if (Experiences == null)
            {
                return null;
            }
            foreach (Experience experience in Experiences)
            {
                if (experience.Name == name)
                {
                    return experience;
                }
            }

            return null;
        }

        public Experience GetExperienceByID(Guid id)
        {
            if (Experiences == null)
            {
                return null;
            }
            foreach (Experience experience in Experiences)
            {
                if (experience.Id == id)
                {
                    return experience;
                }
            }

            return null;
        }

        public void OverrideDownloadToCacheProgress(bool cached)
        {
            _downloadToCacheProgress = cached ? 1 : -1;
        }
    }
}
