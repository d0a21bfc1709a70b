using System;
using System.Collections.Generic;

namespace Tallafen.Guides.XML
{
    /// <summary>
    /// Turns the data a guide holds at run time back into its file form.
    /// </summary>
    public static class GuideData
    {
        /// <summary>
        /// Builds the GuideXML to save from a data manager: the guide's own values, stamped with
        /// the application version and the save time, without the objects that hold no instance
        /// any more.
        /// </summary>
        public class GuideDataSaver
        {
            public GuideXML GuideXML { get; }

            public GuideDataSaver(GuideDataManager dataManager, string appVersion)
            {
                GuideXML source = dataManager.Data;
                GuideXML = new GuideXML
                {
                    Id = source.Id,
                    Name = source.Name,
                    AppVersion = appVersion,
                    SaveDate = DateTime.UtcNow,
                    PassRate = source.PassRate,
                    Protected = source.Protected,
                    Tasks = new List<TaskXML>(source.Tasks),
                    Models = new List<ModelXML>(source.Models),
                    Shapes = source.Shapes.FindAll(s => s.ShapeInstances.Count > 0),
                    Tools = source.Tools.FindAll(t => t.Instances.Count > 0),
                    Media = new List<MediaXML>(source.Media),
                    PointClouds = new List<PointCloudXML>(source.PointClouds),
                    Comments = new List<CommentXML>(source.Comments)
                };
            }
        }
    }
}
