/*
 * Declares two plain data classes with only string fields and no behaviour.
 */
using System;
using System.Xml.Serialization;

namespace XR.External
{
    public class Feature
    {
        public string Id;
        public string Name;
        public string Description;
    }

    public class Functionality
    {
        public string Name;
        public string Desc;
        /// <summary>
        /// Availability is kept as a string, not a bool.
        /// </summary>
        public string Available;
        public string Version;
    }
}
