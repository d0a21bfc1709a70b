/*
 * Output file attached to a model. Its XML Size and Type attributes feed the inherited size and a
 * derived experience type, which decides whether users see it.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Serialization;
using XR.General;
using XR.ManageCache;
using XR.Utility;
using UnityEngine;

namespace XR.External
{
    public class Output : ModelAdditionalFile
    {
        /// <summary>
        /// Size reads and writes the inherited FileSize, so the XML Size attribute fills the base
        /// field.
        /// </summary>
        [XmlAttribute]
        public long Size
        {
            get
            {
                return FileSize;
            }
            set
            {
                FileSize = value;
            }
        }

        [XmlAttribute]
        public string Type;

        [XmlIgnore]
        private EExperienceType _experienceType;
        public override EModelListingSelectableType SelectableType => EModelListingSelectableType.Output;
        
        public EExperienceType ExperienceType
        {
            get
            {
                // Only a Type of Alt_Bin, in any letter case, becomes SlicedOutput and is kept.
                // Any other Type stays None and is checked again on every read.
                if (_experienceType == EExperienceType.None)
                {
                    if (Type.Equals("Alt_Bin", StringComparison.OrdinalIgnoreCase))
                    {
                        _experienceType = EExperienceType.SlicedOutput;
                    }
                }

                return _experienceType;
            }
        }


        public override bool IsUserSelectable
        {
            get
            {
                return !AdditionalFileHelper.OutputShouldBeHiddenFromUser(ExperienceType);
            }
        }

        [Obsolete]
        public override Guid GetLinkedModelGUID()
        {
            if (AssociatedCADFile != null)
            {
                return AssociatedCADFile.Id;
            }

            return AdditionalFileHelper.GetOutputFileBaseModelGuid(Id);
        }

        /// <summary>
        /// Uses the associated CAD file's Id when one is set; otherwise AdditionalFileHelper finds
        /// the base model from this output's Id.
        /// </summary>
        public override async Task<Guid> GetLinkedModelGUIDAsync()
        {
            if (AssociatedCADFile != null)
            {
                return AssociatedCADFile.Id;
            }

            return await AdditionalFileHelper.GetOutputFileBaseModelGuidAsync(Id);
        }
    }
}
