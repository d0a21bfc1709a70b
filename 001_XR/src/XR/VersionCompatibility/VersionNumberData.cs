/*
 * Parses a dotted version string into a numeric year, release and revision plus an optional hyphen
 * suffix, and formats or compares those numbers at a chosen detail level. Create wraps the
 * throwing constructor and turns its failure into null with a logged error. Compare and the
 * detail-level GetDisplayString read only the numeric fields, while the parameterless
 * GetDisplayString also appends the suffix.
 */
using System;
using System.Text;
using UnityEngine;

namespace XR.VersionCompatibility
{
    public class VersionNumberData
    {
        public string FullString;

        public int Year;

        public int Release;

        public int Revision;

        public string ExtraStringData = "";

        /// <summary>
        /// Only a null or empty string throws and so yields null here. Any other malformed string
        /// still produces an object whose unparsed fields stay 0.
        /// </summary>
        public static VersionNumberData Create(string versionNumberString)
        {
            try
            {
                return new VersionNumberData(versionNumberString);
            }
            catch (Exception ex)
            {
                Debug.LogError("Failed to create VersionNumberData, exception = " + ex);
            }

            return null;
        }

        public VersionNumberData(string versionNumberString)
        {
            if (string.IsNullOrEmpty(versionNumberString))
            {
                throw new Exception("Null or empty version number string");
            }

            FullString = versionNumberString;
            var parts = versionNumberString.Split('.');

            // With fewer than three dot-separated parts, every number stays 0 and only FullString
            // is kept. Parts after the third are ignored.
            if (parts.Length < 3)
            {
                return;
            }

            // A non-numeric part leaves its field at 0 instead of failing.
            if (int.TryParse(parts[0], out int numericalValue))
            {
                Year = numericalValue;
            }

            if (int.TryParse(parts[1], out numericalValue))
            {
                Release = numericalValue;
            }

            string revisionString = parts[2];

            if (int.TryParse(parts[2], out numericalValue))
            {
                Revision = numericalValue;
                return;
            }

            // For "3-beta", Revision is 3 and ExtraStringData is "beta". A third part with no
            // hyphen and no number leaves Revision at 0.
            int hyphenIndex = revisionString.IndexOf('-');

            if (hyphenIndex < 0)
            {
                return;
            }
            string remainingString = revisionString[(hyphenIndex + 1)..];
            revisionString = revisionString[..hyphenIndex];

            // If the text before the hyphen is not a number, Revision stays 0 but the suffix is
            // still kept: "x-rc" gives Revision 0 and ExtraStringData "rc".
            if (int.TryParse(revisionString, out numericalValue))
            {
                Revision = numericalValue;
            }

            ExtraStringData = remainingString;
        }

        public string GetDisplayString()
        {
            // Year 5, Release 2, Revision 7 with suffix "beta" gives "5.2.7-beta". An empty suffix
            // also drops the hyphen.
            string extraData = string.IsNullOrEmpty(ExtraStringData) ? "" : "-" + ExtraStringData;
            return $"{Year}.{Release}.{Revision}{extraData}";
        }

        public int Compare(VersionNumberData other, DetailLevel detailLevel)
        {
            VersionNumberData thisVersion = this;
            // Revision level implies Release; Year is compared at every level.
            bool includeRelease = detailLevel == DetailLevel.Release || detailLevel == DetailLevel.Revision;
            bool includeRevision = detailLevel == DetailLevel.Revision;

            // The first field that differs decides the sign, and other must not be null. For 5.2.7
            // against 5.3.1, Release level returns a negative value from Release, while Year level
            // treats the two as equal and returns 0. ExtraStringData never takes part.
            if (thisVersion.Year != other.Year)
            {
                return thisVersion.Year.CompareTo(other.Year);
            }
            else if (thisVersion.Release != other.Release && includeRelease)
            {
                return thisVersion.Release.CompareTo(other.Release);
            }
            else if (includeRevision)
            {
                return thisVersion.Revision.CompareTo(other.Revision);
            }

            return 0;
        }

        public string GetDisplayString(DetailLevel detailLevel)
        {
            // Year level gives only the year, and no suffix is appended, unlike the parameterless
            // overload.
            StringBuilder sb = new StringBuilder(Year.ToString());

            if (detailLevel == DetailLevel.Release || detailLevel == DetailLevel.Revision)
            {
                sb.Append($".{Release}");
            }

            if (detailLevel == DetailLevel.Revision)
            {
                sb.Append($".{Revision}");
            }

            return sb.ToString();
        }
    }
}
