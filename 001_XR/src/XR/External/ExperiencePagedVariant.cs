/*
 * A flat, XML-element record of one experience together with the id, name and folder of the model
 * it belongs to. ConvertToNormalExperience turns it into an Experience whose AssociatedCADFile is
 * built from the model fields.
 */
using System;
using System.Xml.Serialization;

namespace XR.External
{
    public class ExperiencePagedVariant : ModelListingSelectable
    {
        [XmlElement] public Guid Id;

        [XmlElement] public string Name;

        [XmlElement] public int FileSize;

        [XmlElement(DataType = "dateTime")] public DateTime ModifiedDate;

        [XmlElement] public string Description;

        [XmlElement] public string Type;

        [XmlElement] public string File;

        [XmlElement] public Guid ModelId;

        [XmlElement] public string ModelName;

        [XmlElement] public string ModelFolder;
        
        [XmlElement] public Guid ModelFolderId;

        [XmlArray("ArrayOfRendererRecommendation")]
        [XmlArrayItem("RendererRecommendation")]
        public RendererRecommendation[] RendererRecommendations;

        public Experience ConvertToNormalExperience()
        {
            // ModelFolderId becomes FolderId, and ModelFolder is dropped. The CADFile is built
            // from ModelId and ModelName plus DateTime.MinValue, the experience's FileSize and the
            // same RendererRecommendations array. That array is then shared by both objects.
            return new Experience
            {
                Id = Id,
                Name = Name,
                FileSize = FileSize,
                ModifiedDate = ModifiedDate,
                Description = Description,
                Type = Type,
                File = File,
                FolderId = ModelFolderId,
                RendererRecommendations = RendererRecommendations,
                AssociatedCADFile = new CADFile(ModelId, ModelName, DateTime.MinValue, FileSize, RendererRecommendations, null),
            };
        }
    }
}
