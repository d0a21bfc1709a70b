/*
 * Maps experience and output records to icons and display labels, filters arrays down to the
 * entries marked user-selectable, and finds which cached CAD file owns a given output id. The icon
 * sprites are assigned in the Unity inspector on one scene component, which publishes itself
 * through the static Instance in Awake. Because of that, the instance methods can be reached
 * through Instance only after that component has woken. The static helpers need no instance: the
 * visibility checks compare enum values, and the id lookups ask the FileCacheManager for its
 * cached models and scan each file's outputs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.General;

namespace XR.External
{
    public class AdditionalFileHelper : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it is null until a component has woken; if several exist, the last one
        /// to wake replaces the earlier ones.
        /// </summary>
        public static AdditionalFileHelper Instance { get; private set; }
        
        [SerializeField]
        private Sprite _defaultIcon;
        /// <summary>
        /// Fallback icon used by both sprite lookups when no specific type or name matches.
        /// </summary>
        public Sprite DefaultIcon => _defaultIcon;

        [Header("Experience Icons")]
        [SerializeField]
        private Sprite _factoryLayoutIcon;
        public Sprite FactoryLayoutIcon => _factoryLayoutIcon;

        [SerializeField]
        private Sprite _snapshotsIcon;
        [SerializeField]
        private Sprite _panoramasIcon;
        [SerializeField]
        private Sprite _guidesIcon;
        [SerializeField]
        private Sprite _waypointsIcon;
        [SerializeField]
        private Sprite _animationsIcon;

        [Header("Output Icons")]
        [SerializeField]
        private Sprite _alternateBinaryIcon;
        public Sprite AlternateBinaryIcon => _alternateBinaryIcon;

        /// <summary>
        /// FactoryLayout Experience name, used as a switch from out environment, don't change it.
        /// </summary>
        public const string ExpNameFactoryLayout = "FactoryLayout";
        public const string ExpNameWaypoints = "Waypoints";
        public const string ExpNameSwapConfiguration = "SwapConfiguration";
        public const string ExpNamePanoramicImageGroup = "PanoramicImages";

        // Output names
        /// <summary>
        /// This name needs to match the core setting that gets driven by the Wave, when enabled.
        /// </summary>
        public const string OutputNameAlternateBinary = "Alt_Bin";

        /// <summary>
        /// Defined as the exact inverse of ExperienceShouldBeShownToUser, so the two can never
        /// disagree.
        /// </summary>
        public static bool ExperienceShouldBeHiddenFromUser(EExperienceType expType)
        {
            return !ExperienceShouldBeShownToUser(expType);
        }

        public static bool ExperienceShouldBeShownToUser(EExperienceType expType)
        {
            // Only Layout and Snapshots count as shown; every other experience type, Waypoints and
            // Guide included, is treated as hidden.
            return expType == EExperienceType.Layout || expType == EExperienceType.Snapshots;
        }

        public static bool OutputShouldBeHiddenFromUser(EExperienceType outputType)
        {
            // Output types share the EExperienceType enum; SlicedOutput is the only output type
            // left visible.
            return !(outputType == EExperienceType.SlicedOutput);
        }

        /// <summary>
        /// This takes an array of experiences and removes the ones where IsUserSelection returns false.
        /// </summary>
        public static Experience[] GetUserSelectableExperiences(Experience[] allExperiences)
        {
            // A null input yields an empty array rather than null, so callers can iterate the
            // result without a check.
            List<Experience> UserSelectableExperiences = new List<Experience>();

            if (allExperiences == null)
            {
                return UserSelectableExperiences.ToArray();
            }

            // Input order is kept; only the IsUserSelectable flag decides inclusion.
            foreach (Experience experience in allExperiences)
            {
                if (experience.IsUserSelectable)
                {
                    UserSelectableExperiences.Add(experience);
                }
            }

            return UserSelectableExperiences.ToArray();
        }

        public static Output[] GetUserSelectableOutputs(Output[] allOutputs)
        {
            // Same filtering as for experiences: an empty array on null input, and the original
            // order is preserved.
            List<Output> UserSelectableOutputs = new List<Output>();

            if (allOutputs == null)
            {
                return UserSelectableOutputs.ToArray();
            }

            foreach (Output output in allOutputs)
            {
                if (output.IsUserSelectable)
                {
                    UserSelectableOutputs.Add(output);
                }
            }

            return UserSelectableOutputs.ToArray();
        }

        /// <summary>
        /// Synchronous form of GetOutputFileBaseModelGuidAsync, doing the same search with the same
        /// Guid.Empty fallback.
        /// </summary>
        [System.Obsolete]
        public static System.Guid GetOutputFileBaseModelGuid(System.Guid outputGUID)
        {
            var cachedCADFile = Managers.Get<FileCacheManager>().RequestModels();

            List<CADFile> cadFileList = new List<CADFile>();

            if (cachedCADFile != null)
            {
                cadFileList = cachedCADFile.ToList();
            }

            foreach (CADFile file in cadFileList)
            {
                if (file.Outputs != null)
                {
                    foreach (Output output in file.Outputs)
                    {
                        // Both ids are Guids, so comparing their standard string forms gives the
                        // same result as comparing the Guids.
                        if (output.Id.ToString() == outputGUID.ToString())
                        {
                            // The first cached file whose outputs contain the id wins, and the
                            // owning file's id is returned, not the output's.
                            return file.Id;
                        }
                    }
                }
            }

            // Guid.Empty means that no cached file lists this output, or that the cache returned
            // no models.
            return System.Guid.Empty;
        }

        public static async Task<System.Guid> GetOutputFileBaseModelGuidAsync(System.Guid outputGUID)
        {
            // Awaits the cache request instead of blocking on it; otherwise the scan matches the
            // synchronous version.
            var cachedCADFile = await Managers.Get<FileCacheManager>().RequestModelsAsync();

            if (cachedCADFile != null)
            {
                foreach (CADFile file in cachedCADFile)
                {
                    if (file.Outputs != null)
                    {
                        foreach (Output output in file.Outputs)
                        {
                            if (output.Id.ToString() == outputGUID.ToString())
                            {
                                return file.Id;
                            }
                        }
                    }
                }
            }

            return System.Guid.Empty;
        }

        private void Awake()
        {
            Instance = this;
        }

        public Sprite GetSpriteForAdditionalFile(ModelAdditionalFile additionalFile)
        {
            // Dispatch is by runtime type: an Experience goes to the experience switch, and
            // anything else is cast with as and treated as an Output.
            return (additionalFile is Experience) ? GetSpriteForExperience(additionalFile as Experience) : GetSpriteForOutput(additionalFile as Output);
        }

        public Sprite GetSpriteForExperience(Experience experience)
        {
            Sprite sprite;

            // Each recognised experience type maps to its inspector sprite; Layout uses the
            // factory layout icon, and any type not listed falls back to the default icon.
            switch (experience.ExperienceType)
            {
                case EExperienceType.Layout:
                    sprite = _factoryLayoutIcon;
                    break;
                case EExperienceType.Waypoints:
                    sprite = _waypointsIcon;
                    break;
                case EExperienceType.Animation:
                    sprite = _animationsIcon;
                    break;
                case EExperienceType.Snapshots:
                    sprite = _snapshotsIcon;
                    break;
                case EExperienceType.PanoramicImages:
                    sprite = _panoramasIcon;
                    break;
                case EExperienceType.Guide:
                    sprite = _guidesIcon;
                    break;

                default:
                    sprite = _defaultIcon;
                    break;
            }

            return sprite;
        }

        public Sprite GetSpriteForOutput(Output output)
        {
            // Type takes precedence and Name is used only when Type is null or empty. For example,
            // Type "" with Name "Alt_Bin" gives the alternate binary icon, while Type "Mesh" with
            // Name "Alt_Bin" gives the default icon.
            string displayName = output.Type;
            if (string.IsNullOrEmpty(displayName))
            {
                displayName = output.Name;
            }

            Sprite sprite;
            // Exact, case-sensitive comparison with OutputNameAlternateBinary.
            if (displayName == OutputNameAlternateBinary)
            {
                sprite = _alternateBinaryIcon;
            }
            else
            {
                sprite = _defaultIcon;
            }

            return sprite;
        }

        public string GetDisplayNameForExperience(Experience experience)
        {
            string displayName;

            // Produces user-facing labels: Waypoints reuses the ExpNameWaypoints constant,
            // PanoramicImages is shown as "360 Viewer", and unrecognised types read "Experience".
            switch (experience.ExperienceType)
            {
                case EExperienceType.Layout:
                    displayName = "Layout";
                    break;
                case EExperienceType.Waypoints:
                    displayName = ExpNameWaypoints;
                    break;
                case EExperienceType.Animation:
                    displayName = "Animation";
                    break;
                case EExperienceType.Snapshots:
                    displayName = "Snapshots";
                    break;
                case EExperienceType.PanoramicImages:
                    displayName = "360 Viewer";
                    break;
                case EExperienceType.Guide:
                    displayName = "Guide";
                    break;

                default:
                    displayName = "Experience";
                    break;
            }

            return displayName;
        }
    }
}
