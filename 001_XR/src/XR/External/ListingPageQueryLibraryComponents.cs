using System;
using System.Net;

namespace XR.External
{
    /// <summary>
    /// Lists the models of one library category, found by its name.
    /// </summary>
    public class ListingPageQueryLibraryComponents : BaseListingPageQuery
    {
        /// <summary>
        /// Name of the library to query for additional information
        /// Admittedly, if an actual ID or something was passed, that would be more accurate.
        /// </summary>
        public string LibraryName { get; set; }

        public ListingPageQueryLibraryComponents(EDataViewMode mode, int pageOffset, int pageSize, SortType sort, bool hideCommon, string searchTerm, Guid? folderGuid, XR.ModelSelect.BaseSelectModelViewModel requester, string libraryName) : base(mode, pageOffset, pageSize, sort, hideCommon, searchTerm, folderGuid, requester)
        {
            LibraryName = libraryName;
        }

        /// <summary>
        /// We are exclusively using ListingPageCADFiles for the libraryqueryset, so thus we want to leave it, admittedly confusing title for the class
        /// </summary>
        /// <returns></returns>
        public override Type GetPageType()
        {
            return typeof(ListingPageCADFiles);
        }

        /// <summary>
        /// The name is URL-encoded because it forms part of the path.
        /// </summary>
        protected override string GetEndpointStartFromType()
        {
            string libraryNameEncoded = WebUtility.UrlEncode(LibraryName);

            return "LibraryComponents/Categories/" + libraryNameEncoded + "/Models";
        }
    }
}
