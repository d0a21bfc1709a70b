/*
 * Describes one experience attached to a model, serialized by XmlSerializer through the attributed
 * fields. Id, Name, FileSize, ModifiedDate and AssociatedCADFile are inherited from
 * ModelAdditionalFile. ExperienceType turns the Type string, or Name when Type is empty, into an
 * enum value on first read and keeps it. IsUserSelectable is built on that value. The linked-model
 * lookups return AssociatedCADFile's id when it is set; otherwise they scan the FileCacheManager's
 * model list for a model whose experiences contain this Id.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Serialization;
using XR.General;

namespace XR.External
{
    /// <summary>
    ///     Holds Data for a single Experience associated with a model.
    /// </summary>
    public class Experience : ModelAdditionalFile
    {
        // The short description of this experience.
        [XmlAttribute]
        public string Description;

        // The type of experience to be rendered.
        [XmlAttribute]
        public string Type;

        // Url to the experience file.
        [XmlAttribute]
        public string File;

        /// <summary>
        /// Written as an XML attribute. The copy constructor carries it across, and
        /// ExperiencePagedVariant fills it from ModelFolderId.
        /// </summary>
        [XmlAttribute]
        public Guid FolderId;

        // Recommendations on how the experience should be rendered.
        [XmlArray("ArrayOfRendererRecommendation")]
        [XmlArrayItem("RendererRecommendation")]
        public RendererRecommendation[] RendererRecommendations;

        // Value of the ExperienceType property.
        [XmlIgnore]
        private EExperienceType _experienceType;

        // Copy constructor. 
        public Experience(Experience experienceToClone)
        {
            // The copy is shallow: AssociatedCADFile and the RendererRecommendations array are
            // shared with the source. _experienceType is not copied, so the clone works out its
            // type again on first read.
            Id = experienceToClone.Id;
            Name = experienceToClone.Name;
            FileSize = experienceToClone.FileSize;
            ModifiedDate = experienceToClone.ModifiedDate;
            AssociatedCADFile = experienceToClone.AssociatedCADFile;
            Description = experienceToClone.Description;
            Type = experienceToClone.Type;
            File = experienceToClone.File;
            RendererRecommendations = experienceToClone.RendererRecommendations;
            FolderId = experienceToClone.FolderId;
        }

        // Alternative constructor
        public Experience(Guid id, string name, string type, DateTime modifiedDate, string file)
        {
            // Description, FileSize, FolderId and RendererRecommendations keep their defaults
            // here, and AssociatedCADFile stays null.
            Id = id;
            Name = name;
            Type = type;
            ModifiedDate = modifiedDate;
            File = file;
        }

        // Alternative constructor
        public Experience(string name)
        {
            // Only Name is set, so ExperienceType is derived from the name. For example, new
            // Experience("Snapshot") reads as Snapshots.
            Name = name;
        }

        // Needed for XML serialization
        public Experience()
        {
        }

        // Indicates the selection type for this item.
        public override EModelListingSelectableType SelectableType => EModelListingSelectableType.Experience;

        // Return a string which represents this object.
        public override string ToString()
        {
            // FileSize, ModifiedDate, FolderId and the recommendations are left out of this
            // summary.
            return $"EXP (Id={Id}, Name={Name}, Description={Description}, Type={Type}, File={File})";
        }

        /// <summary>
        ///     Will return the actual experience type associated with this experience.
        /// </summary>
        public EExperienceType ExperienceType
        {
            get
            {
                const string layout = "Layout";
                const string factoryLayout = "FactoryLayout";
                const string designReview = "DesignReview";
                const string productionLayout = "ProductionLayout";
                const string visualisation = "Visualisation";
                const string snapshots = "Snapshots";
                const string snapshot = "Snapshot";
                const string animation = "Animation";
                const string pmI = "PMI";
                const string materialConfiguration = "MaterialConfiguration";
                const string waypoints = "Waypoints";
                const string scanData = "ScanData";
                const string panoramicImages = "PanoramicImages";
                const string guide = "Guide";
                const string ungroup = "ungroup";
                const string manikin = "Manikin";
                const string shrinkwrap = "Shrinkwrap";
                const string shrinkWrap = "ShrinkWrap";
                const string timeAndMotion = "TimeAndMotion";
                const string swapConfiguration = "SwapConfiguration";

                // None marks "not yet computed", and any other result is kept, Unsupported
                // included. Changing Type or Name after the first read does not change the value
                // returned.
                if (_experienceType == EExperienceType.None)
                {
                    // Matching is exact and case-sensitive. If both Type and Name are null or
                    // empty, the switch falls to default and gives Unsupported.
                    switch (string.IsNullOrEmpty(Type) ? Name : Type)
                    {
                        case visualisation: _experienceType = EExperienceType.Visualization; break;
                        case snapshots:
                        case snapshot: _experienceType = EExperienceType.Snapshots; break;
                        // Four different type strings all map to the single Layout value.
                        case layout:
                        case factoryLayout:
                        case designReview:
                        case productionLayout: _experienceType = EExperienceType.Layout; break;
                        case animation: _experienceType = EExperienceType.Animation; break;
                        case pmI: _experienceType = EExperienceType.PMI; break;
                        case materialConfiguration: _experienceType = EExperienceType.MaterialConfiguration; break;
                        case waypoints: _experienceType = EExperienceType.Waypoints; break;
                        case scanData: _experienceType = EExperienceType.ScanData; break;
                        case panoramicImages: _experienceType = EExperienceType.PanoramicImages; break;
                        case guide: _experienceType = EExperienceType.Guide; break;
                        // Only the all-lowercase "ungroup" matches, so a Type of "Ungroup" becomes
                        // Unsupported.
                        case ungroup: _experienceType = EExperienceType.Ungroup; break;
                        case manikin: _experienceType = EExperienceType.Manikin; break;
                        // Both spellings, differing only in the case of the W, map to ShrinkWrap.
                        case shrinkwrap:
                        case shrinkWrap: _experienceType = EExperienceType.ShrinkWrap; break;
                        case timeAndMotion: _experienceType = EExperienceType.TimeAndMotion; break;
                        case swapConfiguration: _experienceType = EExperienceType.SwapConfiguration; break;
                        default: _experienceType = EExperienceType.Unsupported; break;
                    }
                }

                return _experienceType;
            }
        }

        // Indicates whether this experience should be displayed.
        public override bool IsUserSelectable => AdditionalFileHelper.ExperienceShouldBeShownToUser(ExperienceType);

        /// <inheritdoc cref="FileCacheManager.FindModelIdForExperience"/>
        [Obsolete]
        public override Guid GetLinkedModelGUID()
        {
            // A set AssociatedCADFile short-cuts the search, so no cache call is made.
            if (AssociatedCADFile != null)
            {
                return AssociatedCADFile.Id;
            }

            // Returns the first cached model whose Experiences list holds an entry with this Id.
            // Models with a null Experiences list are skipped.
            var cacheManager = Managers.Get<FileCacheManager>();
            foreach (var cadFile in cacheManager.RequestModels())
            {
                if (cadFile.Experiences != null)
                {
                    foreach (var experience in cadFile.Experiences)
                    {
                        if (experience.Id == Id)
                        {
                            return cadFile.Id;
                        }
                    }
                }
            }

            // Guid.Empty means no cached model lists this experience.
            return Guid.Empty;
        }

        /// <inheritdoc cref="FileCacheManager.FindModelIdForExperienceAsync"/>
        public override async Task<Guid> GetLinkedModelGUIDAsync()
        {
            // This follows the same order as the synchronous version, but awaits
            // RequestModelsAsync instead of blocking on RequestModels.
            if (AssociatedCADFile != null)
            {
                return AssociatedCADFile.Id;
            }

            var cacheManager = Managers.Get<FileCacheManager>();
            foreach (var cadFile in await cacheManager.RequestModelsAsync())
            {
                if (cadFile.Experiences != null)
                {
                    foreach (var experience in cadFile.Experiences)
                    {
                        if (experience.Id == Id)
                        {
                            return cadFile.Id;
                        }
                    }
                }
            }

            return Guid.Empty;
        }
    }
}
