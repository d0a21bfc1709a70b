/*
 * Layout component for slice files, referencing its base model by GUID.
 */
using System;
using XR;
using XR.External;

namespace XR.ProductionLayout
{
    public class LayoutComponentSliceFile : LayoutComponent
    {
        public Guid BaseModelGUID;
    }
}
