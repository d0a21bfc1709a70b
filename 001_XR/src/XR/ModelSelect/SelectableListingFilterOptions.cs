/*
 * Holds one listing's sort type, cached-only, projects, common-file and text-filter settings. The
 * properties change only through the setter methods. The copy constructor and value equality let a
 * caller snapshot the current options and later check whether anything changed.
 */
using System;
using UnityEngine;
using XR.External;

namespace XR.ModelSelect
{
    public class SelectableListingFilterOptions : IEquatable<SelectableListingFilterOptions>
    {
        public SortType SortType { get; private set; }
        public bool CachedOnly { get; private set; }
        public bool ProjectsListing { get; private set; }
        public bool ShowCommonFiles { get; private set; }
        public bool ShowOnlyCommonFiles { get; private set; }
        public string FilterString { get; private set; }
        public bool FilterStringEnabled { get; private set; }

        /// <summary>
        /// Leaves the default enum value, all flags false and a null FilterString.
        /// </summary>
        public SelectableListingFilterOptions() { }

        /// <summary>
        /// Copies all seven properties. Sharing the FilterString reference is harmless because
        /// strings are immutable.
        /// </summary>
        public SelectableListingFilterOptions(SelectableListingFilterOptions selectableListingFilterOptions)
        {
            SortType = selectableListingFilterOptions.SortType;
            CachedOnly = selectableListingFilterOptions.CachedOnly;
            ProjectsListing = selectableListingFilterOptions.ProjectsListing;
            ShowCommonFiles = selectableListingFilterOptions.ShowCommonFiles;
            ShowOnlyCommonFiles = selectableListingFilterOptions.ShowOnlyCommonFiles;
            FilterString = selectableListingFilterOptions.FilterString;
            FilterStringEnabled = selectableListingFilterOptions.FilterStringEnabled;
        }

        /// <summary>
        /// A null argument logs an error and returns false. Otherwise all seven properties must
        /// match. FilterString uses string ==, which is ordinal, so two nulls are equal while null
        /// and "" differ.
        /// </summary>
        public bool Equals(SelectableListingFilterOptions other)
        {
            if (other is null)
            {
                Debug.LogError("In SelectableListingFilterOptions equality operator, other SelectableListingFilterOptions is null");
                return false;
            }

            var result = false;

            // Text-filter settings are compared like the rest, so changing only FilterString while
            // FilterStringEnabled is false still makes the options unequal.
            if (SortType == other.SortType &&
                CachedOnly == other.CachedOnly &&
                ProjectsListing == other.ProjectsListing &&
                ShowCommonFiles == other.ShowCommonFiles &&
                ShowOnlyCommonFiles == other.ShowOnlyCommonFiles &&
                FilterString == other.FilterString &&
                FilterStringEnabled == other.FilterStringEnabled)
            {
                result = true;
            }

            return result;
        }

        public void SetSortType(SortType sortType)
        {
            SortType = sortType;
        }

        public void SetCachedOnly(bool cachedOnly)
        {
            CachedOnly = cachedOnly;
        }

        public void SetProjectsListing(bool projectsListing)
        {
            ProjectsListing = projectsListing;
        }

        public void SetShowCommonFiles(bool showCommonFiles)
        {
            ShowCommonFiles = showCommonFiles;
        }

        public void SetShowOnlyCommonFiles(bool showOnlyCommonFiles)
        {
            ShowOnlyCommonFiles = showOnlyCommonFiles;
        }

        public void SetFilterString(string filterString)
        {
            FilterString = filterString;
        }

        public void SetFilterStringEnabled(bool filterStringEnabled)
        {
            FilterStringEnabled = filterStringEnabled;
        }
    }
}
