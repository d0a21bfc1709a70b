namespace XR.External
{
    /// <summary>
    /// Data used to populate/update listing pages.
    /// </summary>
    public class ListingPageResult
    {
        /// <summary>
        /// Selectables to be shown on the page. Can be maximum query page size.
        /// </summary>
        public readonly ModelListingSelectable[] Selectables;

        /// <summary>
        /// Is the total possible number of selectables on this page as decided by the server.
        /// </summary>
        public int TotalCount;

        /// <summary>
        /// The query object that was used to generate the request. Useful for reference to previous buttons/offsets.
        /// </summary>
        public readonly BaseListingPageQuery Query;

        public readonly string Error;
        
        /// <summary>
        /// A null selectables array becomes an empty one, so success results never expose null.
        /// </summary>
        public ListingPageResult(ModelListingSelectable[] selectables, int totalCount, BaseListingPageQuery query, string error = null)
        {
            if (selectables == null)
            {
                selectables = new ModelListingSelectable[] { };
            }

            Selectables = selectables;
            TotalCount = totalCount;
            Query = query;
            Error = error;
        }
        
        /// <summary>
        /// Error-only results leave Selectables and Query null and TotalCount at zero.
        /// </summary>
        public ListingPageResult(string error)
        {
            Error = error;
        }
    }
}
