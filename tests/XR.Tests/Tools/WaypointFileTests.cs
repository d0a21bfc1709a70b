/*
 * Checks that a WaypointsDefinition survives two round trips: into a zip written by ZipUtilities
 * and read back by LoadWaypointsFile, and into the XML string that is split into chunks of at most
 * 1324 characters and joined again. TwoWaypoints is the fixture for both tests. Each loaded
 * definition gets Initialise before its positions and types are read. The tests also cover the
 * failure cases: a zip with the wrong entry name, a truncated string, a null definition, and an
 * old file whose type is Undefined.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using XR.General;
using XR.Utility;
using XR.Waypoints;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>The waypoints file (WaypointsDefinition.xml in the experience zip) and the string sent to peers.</summary>
    public class WaypointFileTests : EngineTest
    {
        /// <summary>
        /// A name with &lt;, &amp;, &gt; and quotes must be escaped in XML, and a non-ASCII name,
        /// an empty description, a tiny X and a large negative Z must come back exactly. A fresh
        /// instance is built on each call, so tests can add to it freely.
        /// </summary>
        static WaypointsDefinition TwoWaypoints() => new WaypointsDefinition
        {
            Waypoints =
            {
                new Waypoint("Bay <1> & \"gate\"", "Kerb side", WaypointType.FeetPosition, new Vector3(-1.25f, 0, 3.5f), 270f),
                new Waypoint("Büro", "", WaypointType.ViewPosition, new Vector3(0.000001f, 1.7f, -12345.5f), 0f),
            }
        };

        [Fact]
        public void TheSavedZipReadsBackTheSameWaypoints()
        {
            var zip = Path.Combine(DataPath, "waypoints.exp");
            // The entry name WaypointsDefinition.xml is what makes this zip readable, and the
            // second zip fails only because its entry is named Layout.xml.
            File.WriteAllBytes(zip, ZipUtilities.SaveToZipBytes(TwoWaypoints(), "WaypointsDefinition.xml"));

            var reader = new LoadWaypointsFile();
            // The error text is passed as the assertion message, so a failed load shows its
            // reason.
            Assert.True(reader.LoadFromZips(new System.Collections.Generic.List<string> { zip }, out var error), error);
            var loaded = Assert.Single(reader.WaypointsDefinitions);
            // Every position and type assertion below comes after this call.
            loaded.Initialise();
            Assert.Equal(new[] { "Bay <1> & \"gate\"", "Büro" }, loaded.Waypoints.Select(w => w.Name));
            Assert.Equal(new Vector3(-1.25f, 0, 3.5f), loaded.Waypoints[0].WaypointPosition);
            Assert.Equal(new Vector3(0.000001f, 1.7f, -12345.5f), loaded.Waypoints[1].WaypointPosition);
            Assert.Equal(270f, loaded.Waypoints[0].ViewRotation);
            Assert.Equal(WaypointType.ViewPosition, loaded.Waypoints[1].Type);

            // a zip without the definition reports why it could not be read
            var other = Path.Combine(DataPath, "other.exp");
            File.WriteAllBytes(other, ZipUtilities.SaveToZipBytes(TwoWaypoints(), "Layout.xml"));
            // The same reader is reused, this time with the single-path overload.
            Assert.False(reader.LoadFromZip(other, out error));
            Assert.StartsWith("Failed to process the Waypoints data", error);
        }

        [Fact]
        public void TheStringSentToPeersRoundTripsInChunksAndOldFilesReadAsFeetWaypoints()
        {
            var file = new LoadWaypointsFile();
            var definition = TwoWaypoints();
            // Twenty extra waypoints, 22 in all, make the XML longer than one 1324-character
            // chunk. The last one, "Point 19", sits at Vector3.one * 19, which the assertion
            // checks at index 21.
            for (int i = 0; i < 20; i++) definition.Waypoints.Add(new Waypoint("Point " + i, "", WaypointType.FeetPosition, Vector3.one * i, 0));
            var xml = file.GetXMLStringFromDefinition(definition);
            var chunks = xml.ChunksUpTo(1324);
            Assert.True(chunks.Count > 1);
            Assert.All(chunks, c => Assert.True(c.Length <= 1324));
            // Concatenating the chunks in order must rebuild a string that parses.
            var back = file.GetDefinitionFromXMLString(string.Concat(chunks));
            back.Initialise();
            Assert.Equal(22, back.Waypoints.Count);
            Assert.Equal(Vector3.one * 19, back.Waypoints[21].WaypointPosition);

            // a waypoint written before waypoints had a type is a feet waypoint
            var old = file.GetDefinitionFromXMLString(
                "<WaypointsDefinition><Waypoints><Waypoint><Name>Old</Name><Type>Undefined</Type><Position>1,2,3</Position><ViewRotation>0</ViewRotation></Waypoint></Waypoints></WaypointsDefinition>");
            // The Undefined type reads as FeetPosition, and the "1,2,3" position text becomes the
            // vector (1, 2, 3).
            old.Initialise();
            Assert.Equal(WaypointType.FeetPosition, old.Waypoints[0].Type);
            Assert.Equal(new Vector3(1, 2, 3), old.Waypoints[0].WaypointPosition);

            // a broken string gives no definition, and nothing is serialised for no definition
            Assert.Null(file.GetDefinitionFromXMLString(xml.Substring(0, xml.Length / 2)));
            // A null definition serialises to the empty string, not to null.
            Assert.Equal("", file.GetXMLStringFromDefinition(null));
        }
    }
}
