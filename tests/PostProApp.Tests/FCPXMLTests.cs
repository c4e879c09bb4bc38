/*
 * Builds a project with two camera clips, their proxies and a recorder file, writes a timeline
 * that uses them and a clip with no media, and runs the sync. It checks the sync report, the
 * placement of the recorder sound in the written timeline, and that a second run without S001's
 * proxy writes the same report.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PostProApp.Tests
{
    public class FCPXMLTests
    {
        [Fact]
        public void ProcessPlacesTheRecorderSoundAndReadsItFromTheDatabaseNextTime()
        {
            string root = TestMedia.LoadSettings();
            string day = Path.Combine(root, "Ep1", "Day1"), proxies = Path.Combine(root, "Proxies", "Ep1", "Day1");
            // The recorder starts 12 frames and 700 samples before the camera.
            float[] sound = TestMedia.Noise(3 * 48000 + 24700);
            // The camera's scratch track is the recorder sound from sample 24700 = 12 × 2000 + 700
            // on, two seconds of it.
            float[] scratch = sound.Skip(24700).Take(2 * 48000).ToArray();
            string video = "-f lavfi -i testsrc=s=160x90:r=24:d=2 -c:v mpeg4";
            TestMedia.Write(Path.Combine(day, "S001.MOV"), video + " -c:a pcm_s16le -timecode 01:00:00:00", scratch);
            TestMedia.Write(Path.Combine(proxies, "S001.MOV"), video, scratch);
            // Twelve frames before 01:00:00:00, so timecode accounts for the 12 whole frames of
            // the lead and only the 700 samples remain to be measured.
            TestMedia.Write(Path.Combine(day, "S001.WAV"), "-timecode 00:59:59:12", sound);
            // No sound overlaps this one.
            TestMedia.Write(Path.Combine(day, "S002.MOV"), video + " -timecode 02:00:00:00", scratch);
            TestMedia.Write(Path.Combine(proxies, "S002.MOV"), video, scratch);
            string timeline = Path.Combine(root, "cut.xml");
            // Each clip spans 24 timeline frames and uses source frames 6 to 30.
            string Clip(string name, int start) => $"<clipitem><start>{start}</start><end>{start + 24}</end><in>6</in><out>30</out>"
                                                   + $"<file id=\"{name}\"><pathurl>file://localhost/x/{name}</pathurl></file></clipitem>";
            // Other.MOV has no media anywhere in the project.
            File.WriteAllText(timeline, $"<xmeml><sequence><media><audio><track>{Clip("S001.MOV", 0)}{Clip("S002.MOV", 24)}{Clip("Other.MOV", 48)}</track></audio></media></sequence></xmeml>");

            Assert.True(new FCPXML(timeline).Process());

            string[] rows = File.ReadAllLines(Path.Combine(root, "cut_sync.txt"));
            Assert.Equal(new[] { "VIDEO", "AUDIO", "VIDEO" }, rows.Skip(1).Where(r => r != "").Select(r => r.Split(';')[5]));
            // The in point, 6 frames, plus 12 frames and 700 samples.
            Assert.Equal(750 + 700 / 48.0, double.Parse(rows[2].Split(';')[7], CultureInfo.InvariantCulture), 1.0);
            XElement[] tracks = XElement.Load(Path.Combine(root, "cut_sync.xml")).Descendants("track").ToArray();
            Assert.Equal(5, tracks.Length);
            XElement placed = tracks[1].Element("clipitem");
            // Source frames 6 and 30 move on by the 12-frame offset to 18 and 42; the 700 samples
            // show only in the ticks.
            Assert.Equal(("18", "42"), (placed.Element("in").Value, placed.Element("out").Value));
            // 18 frames and 700 samples in, 24 frames on, in ticks of 10584000000 a frame.
            Assert.Equal(((18 * 2000 + 700) * 5292000L, (42 * 2000 + 700) * 5292000L), (long.Parse(placed.Element("pproTicksIn").Value), long.Parse(placed.Element("pproTicksOut").Value)));
            Assert.StartsWith("file://localhost/", placed.Element("file").Element("pathurl").Value);

            // With S001's proxy gone, the second run must still succeed and write the very same
            // report.
            File.Delete(Path.Combine(proxies, "S001.MOV"));
            Assert.True(new FCPXML(timeline).Process());
            Assert.Equal(rows, File.ReadAllLines(Path.Combine(root, "cut_sync.txt")));
        }
    }
}
