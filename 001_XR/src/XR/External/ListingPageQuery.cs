/*
 * Maps a listing query's mode to the page type for its results. Guides maps to ListingPageGuides
 * and Panoramics to ListingPagePanoramics, and every other mode falls back to the base type. The
 * constructor only passes its arguments on to the base.
 */
using System;
using XR.ModelSelect;

namespace XR.External
{
    public class ListingPageQuery : BaseListingPageQuery
    {
        public ListingPageQuery(EDataViewMode mode, int pageOffset, int pageSize, SortType sort, bool hideCommon, string searchTerm, Guid? folderGuid, BaseSelectModelViewModel requester)
            : base(mode, pageOffset, pageSize, sort, hideCommon, searchTerm, folderGuid, requester)
        {
        }

        public override Type GetPageType()
        {
            switch (Mode)
            {
                case EDataViewMode.Guides:
                    return typeof(ListingPageGuides);
                case EDataViewMode.Panoramics:
                    return typeof(ListingPagePanoramics);
                default:
                    return base.GetPageType();
            }
        }
    }
}
