using System;
using System.IO;

namespace NR2003SeasonBuilder.Tests
{
    /// <summary>
    /// Makes small sim track folders: a lowercase track.ini with the keys the program reads and one
    /// .dat file whose bytes give the folder its identity.
    /// </summary>
    internal static class TestTracks
    {
        public static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "nrsg-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// trackType: 0 short, 1 mile, 2 medium, 3 long, 4 superspeedway, 5 road.
        /// </summary>
        public static string Make(string parent, string folder, string name = null, string city = "Springfield", string state = "IL",
            double length = 1.0, int trackType = 1, int chassis = 1, bool dirt = false, int laps = 200, string content = null)
        {
            string path = Path.Combine(parent, folder);
            Directory.CreateDirectory(path);
            string grip = dirt ? "track_dirt_grip = 1.0\r\ntrack_grass_grip = 0.8\r\n" : "track_asphalt_grip = 1.0\r\n";
            File.WriteAllText(Path.Combine(path, "track.ini"),
                "[track]\r\ntrack_name = " + (name ?? folder) + "\r\ntrack_city = " + city + "\r\ntrack_state = " + state +
                "\r\ntrack_length = " + length.ToString(System.Globalization.CultureInfo.InvariantCulture) + " miles\r\ntrack_type = " + trackType +
                "\r\nchassis_type = " + chassis + "\r\n" + grip + "default_event_laps = " + laps + "\r\n");
            File.WriteAllText(Path.Combine(path, folder + ".dat"), content ?? (folder + " track data"));
            return path;
        }
    }
}
