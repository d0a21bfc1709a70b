// Stand-in for the Cintoo SDK's Cintoo.Viewer.Project types: projects of the Cintoo cloud, their tag lists
// and tags, and the kinds of error the SDK reports.
namespace Cintoo.Viewer.Project
{
    public class Project
    {
        public string id = string.Empty;
        public string name = string.Empty;
    }

    public class TagList
    {
        public string id = string.Empty;
        public string name = string.Empty;
    }

    public class Tag
    {
        public string dataId = string.Empty;
    }

    /// <summary>What failed, as given to ProjectCallbacks.onError.</summary>
    public enum Error
    {
        Login,
        ProjectListing,
        ProjectOpening,
        TagListing,
    }
}
