using XR.General;

namespace Tallafen.Guides.XML
{
    /// <summary>
    /// Writes a guide package: a zip holding guide.xml, ready to upload as "guide.exp".
    /// </summary>
    public class SaveGuide
    {
        public byte[] SaveToZipBytes(GuideXML guide)
        {
            if (guide == null)
            {
                return null;
            }
            return ZipUtilities.SaveToZipBytes(guide, LoadGuideFile.XML_FILENAME);
        }
    }
}
