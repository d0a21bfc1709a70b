/*
 * Adds no members; all behaviour comes from BaseLibraryManager.
 */
using System.Xml.Serialization;

namespace XR.ProductionLayout
{
    public class LibraryManager : BaseLibraryManager
    {
    }
}
