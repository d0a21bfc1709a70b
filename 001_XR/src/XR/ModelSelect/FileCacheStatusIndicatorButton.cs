/*
 * Cache status indicator button taken wholly from its base class.
 */
using XR.External;

namespace XR.ModelSelect
{
    public class FileCacheStatusIndicatorButton : BaseFileCacheStatusIndicatorButton
    {
    }
}
