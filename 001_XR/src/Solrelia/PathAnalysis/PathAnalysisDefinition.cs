/*
 * Holds one recorded path analysis for XML serialisation: its name, id, timestamp, platform,
 * recorded paths and videos, plus timeline helpers derived from the paths. After deserialising,
 * InitialiseFromXML must run so each Path links its nodes and gets a start node. EndTime, and
 * through it every time method here, walks those links. Total time is the latest path end time,
 * and progress values map linearly onto it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace Solrelia.PathAnalysis
{
    public class PathAnalysisDefinition
    {
        public string Name;

        [XmlIgnore] public Guid GUID
        {
            // A null or empty string maps to Guid.Empty, and malformed text makes the Guid
            // constructor throw FormatException.
            get => string.IsNullOrEmpty(GuidString) ? Guid.Empty : new Guid(GuidString);
            set => GuidString = value.ToString();
        }


        [XmlElement("Guid")] public string GuidString;

        [XmlIgnore] public int PathDisplayCount
        {
            get
            {
                var uniquePathCount = 0;

                foreach (Path path in Paths)
                {
                    // Left- and right-hand paths are left out; every path of any other tracked
                    // type counts once.
                    if (path.TrackedObjectType != TrackedObjectType.LeftHand && path.TrackedObjectType != TrackedObjectType.RightHand)
                    {
                        uniquePathCount++;
                    }
                }

                return uniquePathCount;
            }
        }

        public DateTime                LastModifiedTimeUTC;

        [XmlElement("Device Platform")]
        public XRServer.DevicePlatform RecordingPlatform;

        [XmlArray("Paths")]
        [XmlArrayItem("Path")]
        public List<Path>              Paths;

        [XmlArray("PathVideos")]
        [XmlArrayItem("PathVideo")]
        public List<PathVideo> PathVideos;

        /// <summary>
        /// Nodes are serialised simply in a list, but do contain some more complex information like mesh info
        /// This function goes through and strings together that necessary data
        /// </summary>
        public void InitialiseFromXML()
        {
            foreach (Path path in Paths)
            {
                path.InitialiseFromXML();
            }
        }

        public float GetTotalElapsedTime()
        {
            // Starts at zero, so an empty Paths list gives 0.
            var maxTime = 0f;
            foreach (Path path in Paths)
            {
                if (path.EndTime > maxTime)
                {
                    maxTime = path.EndTime;
                }
            }

            return maxTime;
        }

        public string GetElapsedTimeString()
        {
            return UnityHelpers.GetTimeDisplayString(GetTotalElapsedTime());
        }

        public float GetProgress01FromTime(double time)
        {
            // Clamps time into [0, total] and divides by total, e.g. a total of 120 gives 0.25 for
            // time 30 and 1 for time 200. A total of 0 gives 0/0, which is NaN.
            return Mathf.Clamp((float)time, 0f, GetTotalElapsedTime()) / GetTotalElapsedTime();
        }

        public double GetTimeFromProgress01(float progress01)
        {
            // Out-of-range progress is clamped first, e.g. 1.5 becomes 1 and returns the full 120
            // for a total of 120.
            progress01 = Mathf.Clamp(progress01, 0f, 1f);
            return GetTotalElapsedTime() * progress01;
        }
    }
}
