using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using UnityEngine;
using XR.ModelSelect;

namespace XR.External
{
    /// <summary>
    /// Describes one page request. Folders fill the first slots of a listing, so the data offset
    /// and size are adjusted to make room for them.
    /// </summary>
    public abstract class BaseListingPageQuery
    {
        /// <summary>
        /// Number of folders that were accounted for before the data page offset.
        /// </summary>
        public int FolderCountOffset;

        /// <summary>
        /// The offset as first requested, kept because PageOffset is rewritten once folder counts
        /// are applied.
        /// </summary>
        private readonly int _requesterPageOffset;

        /// <summary>
        /// The page size as first requested, kept because PageSize is rewritten once folder counts
        /// are applied.
        /// </summary>
        private readonly int _requesterPageSize;

        /// <summary>
        /// Which data to pull from the query. Esentially which generic to use for the request.
        /// </summary>
        public EDataViewMode Mode { get; protected set; }

        /// <summary>
        /// Which page to start parsing data from.
        /// <para>When more than one data object type can be displayed in tandem, such as folders and pages, the pageOffset can be adjusted via the number of folders already on the page.</para>
        /// </summary>
        public int PageOffset { get; protected set; }

        /// <summary>
        /// Overrideable from the MainPageDisplayManager (upwards of 30 though isn's recommended)
        /// </summary>
        public int PageSize { get; protected set; }

        /// <summary>
        /// Sort type for the information
        /// </summary>
        public SortType Sort { get; protected set; }

        /// <summary>
        /// Should we display sample models and sample experiences.
        /// Is needed via JS Bridge.
        /// </summary>
        public bool HideCommon { get; protected set; }

        /// <summary>
        /// Term on which to further narrow the scope of the search.
        /// './models?&offset=0&limit=30&sort=LastModified&order=desc&hideCommon=true&search=cf'
        /// yields CADFile Objects
        /// </summary>
        public string SearchTerm { get; protected set; }

        /// <summary>
        /// Optional Folder GUID to specify the location of the relevant models to be displayed.
        /// <para> If GUID is null, the API call for models is different than the call without it.</para> 
        /// </summary>
        public Guid? FolderGUID { get; protected set; }

        /// <summary>
        /// SelectModelViewModel which originally requested the query. This can be used to query information from the model.
        /// </summary>
        public BaseSelectModelViewModel Requester { get; protected set; }

        /// <summary>
        /// Optional amount of folders on the page
        /// </summary>
        public int ImmediateFolderCount { get; protected set; }

        /// <summary>
        /// Holds any Selectables that should be pushed onto the page after the query completes, but immediately.
        /// </summary>
        public List<ModelListingSelectable> SelectablesAlreadyOnPage { get; protected set; }

        /// <summary>
        /// Identifies whether not all of the folders listed in the query were added to the page.
        /// <br>Used for certain interactions and button call overrides (eg: returning to the top leve folders)</br>
        /// </summary>
        public bool MoreFoldersToDisplayAfterThisPage { get => ImmediateFolderCount > (_requesterPageOffset + _requesterPageSize); }

        /// <summary>
        /// Base constructor for queryRequests
        /// </summary>
        /// <param name="mode">Mode for which to select the type of data to display and request.</param>
        /// <param name="pageOffset">Index of the Listing in which to pull the next available small amount of data.</param>
        /// <param name="pageSize">Max amount of data to pull per request.</param>
        /// <param name="sort">How should the data be ordered?</param>
        /// <param name="hideCommon">Should common models be displayed, aka: sample models</param>
        /// <param name="searchTerm">string by which the user wants additional filtering of their query</param>
        /// <param name="folderGuid">optional guid, specifies the folder to pull from if provided</param>
        /// <param name="requester">requester of the query, also needed as a reference for formating to the normal listing page view model.</param>
        public BaseListingPageQuery(EDataViewMode mode, int pageOffset, int pageSize, SortType sort, bool hideCommon, string searchTerm, Guid? folderGuid, BaseSelectModelViewModel requester)
        {
            Mode = mode;
            PageOffset = pageOffset;
            PageSize = pageSize;
            Sort = sort;
            HideCommon = hideCommon;
            SearchTerm = searchTerm;
            FolderGUID = folderGuid;
            Requester = requester;
            _requesterPageOffset = pageOffset;
            _requesterPageSize = pageSize;
        }

        /// <summary>
        /// Must run before GetPaginatedQueryURL, because it rewrites PageOffset and PageSize into
        /// data-only values.
        /// </summary>
        public void UpdateQueryWithFoldersAlreadyOnPage(List<ProjectFolder> folders)
        {
            ImmediateFolderCount = folders.Count;

            var selectablesAlreadyOnPage = new List<ModelListingSelectable>();

            int folderCountOffset = EstablishFolderCountOffset(folders.Count);

            if (_requesterPageOffset < folders.Count)
            {
                // The folders for this page start at the original offset and fill up to the
                // clamped count.
                selectablesAlreadyOnPage.AddRange(folders.GetRange(_requesterPageOffset, folderCountOffset));
            }

            SelectablesAlreadyOnPage = selectablesAlreadyOnPage;
        }

        /// <summary>
        /// Example with 5 folders, offset 0 and size 30: 5 folders are shown, 25 data items are
        /// requested, and the data offset is 0. With offset 30, no folders are shown and the data
        /// offset is 25.
        /// </summary>
        private int EstablishFolderCountOffset(int folderCount)
        {
            FolderCountOffset = folderCount;

            int folderAmountToDisplayOnThisPage = Mathf.Clamp(FolderCountOffset - PageOffset, 0, PageSize);
            int dataAmountToDisplayOnThisPage = Mathf.Max(PageSize - folderAmountToDisplayOnThisPage, 0);
            int dataPageOffset = Mathf.Max(PageOffset - FolderCountOffset, 0);

            PageOffset = dataPageOffset;
            PageSize = dataAmountToDisplayOnThisPage;

            return folderAmountToDisplayOnThisPage;
        }

        /// <summary>
        /// The leading "?&amp;" is harmless because the first parameter name is simply empty.
        /// </summary>
        public string GetPaginatedQueryURL()
        {
            StringBuilder queryBuilder = new StringBuilder(GetEndpointStartFromType() + "?");

            queryBuilder.Append("&sort=" + SortTypeHelper.GetSortTypeWebCallString(Sort));
            queryBuilder.Append("&order=" + SortTypeHelper.GetSortOrderWebCallString(Sort));
            queryBuilder.Append(string.Format("&offset={0}", PageOffset));
            queryBuilder.Append(string.Format("&limit={0}", PageSize));
            queryBuilder.Append(string.Format("&hideCommon={0}", HideCommon));

            if (!String.IsNullOrEmpty(this.SearchTerm))
            {
                // This assignment replaces the stored term with its encoded form, so calling it
                // twice encodes it twice.
                SearchTerm = System.Net.WebUtility.UrlEncode(SearchTerm);
                switch (Mode)
                {
                    case EDataViewMode.Panoramics:
                    case EDataViewMode.Guides:
                    case EDataViewMode.Experiences:
                    case EDataViewMode.Scenery:
                        // Experiences, guides, panoramics and scenery filter by Name with a JSON
                        // value; other modes use a plain search parameter.
                        queryBuilder.Append("&filter={\"Name\":\"" + SearchTerm + "\"}");
                        break;
                    default:
                        queryBuilder.Append("&search=" + SearchTerm);
                        break;
                }
            }

            //This suppresses libraries which do not show up properly in the model viewer
            if (Mode == EDataViewMode.Scenery)
            {
                queryBuilder.Append("&excludeIfProp=:Lib_Component");
            }

            if (FolderGUID.HasValue)
            {
                queryBuilder.Append(string.Format("&folderID={0}", FolderGUID.Value));
            }

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Panoramics and Guides have no page type here and return null.
        /// </summary>
        public virtual Type GetPageType()
        {
            switch (Mode)
            {
                case EDataViewMode.CADFiles:
                case EDataViewMode.Libraries:
                case EDataViewMode.Scenery:
                    return typeof(ListingPageCADFiles);
                case EDataViewMode.Experiences:
                    return typeof(ListingPageExperiences);
                // Guides and Panoramics don't get a custom XML Object
            }
            Debug.LogError("Unhandled Type for GetPageType, returning null");
            return null;
        }

        protected virtual string GetEndpointStartFromType()
        {
            switch (Mode)
            {
                case EDataViewMode.CADFiles:
                case EDataViewMode.Libraries:
                case EDataViewMode.Scenery:
                    return "models";
                case EDataViewMode.Guides:
                    return "guides";
                case EDataViewMode.Panoramics:
                    return "360viewer";
                case EDataViewMode.Experiences:
                    return "experiences";
            }
            Debug.LogError("Unhandled Type for GetEndpointStartFromType, returning null");
            return null;
        }

        /// <summary>
        /// Search terms compare without regard to case. Null and empty terms count as equal.
        /// </summary>
        public bool Equals(BaseListingPageQuery otherQuery)
        {
            // These are quick addition checks
            if (this.Mode != otherQuery.Mode)
            {
                return false;
            }
            if (this.PageOffset != otherQuery.PageOffset)
            {
                return false;
            }
            if (this.PageSize != otherQuery.PageSize)
            {
                return false;
            }
            if (this.Sort != otherQuery.Sort)
            {
                return false;
            }
            if (this.HideCommon != otherQuery.HideCommon)
            {
                return false;
            }

            var thisSearchTerm = this.SearchTerm?.ToLower();
            var otherSearchTerm = otherQuery.SearchTerm?.ToLower();

            // If one search term is empty, but the other is not, the query results will not be the same. However, both being empty or both have something is fine.
            if (string.IsNullOrEmpty(thisSearchTerm) != string.IsNullOrEmpty(otherSearchTerm))
            {
                return false;
            }

            // Stricter than an XOR, if this item has something else that the other doesn't, return false.
            if (!string.IsNullOrEmpty(thisSearchTerm) && !string.IsNullOrEmpty(otherSearchTerm))
            {
                if (thisSearchTerm != otherSearchTerm)
                {
                    return false;
                }
            }

            // XOR (exclusive or), so only one has a value, return false.
            if (FolderGUID.HasValue != otherQuery.FolderGUID.HasValue)
            {
                return false;
            }

            if (FolderGUID.HasValue)
            {
                if (otherQuery.FolderGUID != null)
                {
                    if (FolderGUID.Value != otherQuery.FolderGUID.Value)
                    {
                        return false;
                    }
                }
            }

            // Should be the same for both, if they are searching the same
            if (FolderCountOffset != otherQuery.FolderCountOffset)
            {
                // The folder offset is compared too, because it changes how many data rows the
                // page requests.
                return false;
            }

            return true;
        }
    }
}
