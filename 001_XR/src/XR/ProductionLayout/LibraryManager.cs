using System.Xml.Serialization;
using XRDataChannels;
using UndoRedoHandler = Solrelia.Undo.UndoRedoHandler;

namespace XR.ProductionLayout
{
    /// <summary>
    /// All behaviour is inherited from BaseLibraryManager.
    /// </summary>
    public class LibraryManager : BaseLibraryManager
    {
    }
}
