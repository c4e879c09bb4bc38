/*
 * Ingests small generated cards and checks the results on disk: names, tags and proxies for a card
 * holding a camera clip, a recorder file, a photo and an unrecognised file; the renaming when a
 * second card's clip lands on a taken path; and which channel ReadLTC reads timecode from.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PostProApp.Tests
{
    public class SDReaderTests
    {
        [Fact]
        public void ExecCopiesStampsAndProxiesACard()
        {
            // Both batches match the clip's path, but only the first, DCIM, applies: its -1 frame
            // and MOS join the exception's 2 frames, and the 100 frames never count.
            string root = TestMedia.LoadSettings(
                "<exception file=\"C0001.MOV\" scene=\"7\" angle=\"1\" take=\"3\" frames=\"2\"/>" +
                "<batch match=\"DCIM\" mos=\"1\" frames=\"-1\"/><batch match=\"C0001\" frames=\"100\"/>");
            string card = Path.Combine(root, "card");
            string clip = Path.Combine(card, "DCIM", "C0001.MOV");
            // The low-pass rounds the LTC edges, as a recording does.
            TestMedia.Write(clip, "-f lavfi -i testsrc=s=320x180:r=24:d=1 -c:a pcm_s16le -af lowpass=8000", TestMedia.Noise(48000), TestMedia.Ltc("01:00:00:00", 48000));
            // The LTC's first frame is 700 samples under way, less than one 2000-sample frame, so
            // the decoded start stays 00:59:59:12.
            TestMedia.Write(Path.Combine(card, "AUDIO", "ZOOM0001.WAV"), "", TestMedia.Ltc("00:59:59:12", 96000, 700), TestMedia.Noise(96000));
            File.WriteAllBytes(Path.Combine(card, "DCIM", "P0001.JPG"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            // The lower-case extension matches no case of PreProcess's switch, so this copy is
            // typed Other and must not appear outside the card.
            File.Copy(clip, Path.Combine(card, "DCIM", "c0002.mov"));

            new SDReader(card).Exec(false);

            string day = Path.Combine(root, "Ep1", File.GetLastWriteTime(clip).ToString("yyyy-MM-dd"));
            // LTC, less the first batch's frame, plus the file's two; the file's exception keeps the batch's MOS.
            string video = TestMedia.Probe(Path.Combine(day, "S007_A001_T003_MOS.MOV"));
            Assert.Contains("TAG:timecode=01:00:00:01", video);
            Assert.Contains("TAG:title=scene007 angle001 take003", video);
            Assert.Contains("TAG:album=Ep1", video);
            Assert.Contains("TAG:copyright=Test copyright", video);
            Assert.Contains("TAG:timecode=00:59:59:12", TestMedia.Probe(Path.Combine(day, "S000_A000_T000.WAV")));
            string proxy = TestMedia.Probe(Path.Combine(root, "Proxies", "Ep1", Path.GetFileName(day), "S007_A001_T003_MOS.MOV"));
            Assert.Contains("codec_name=hevc\nwidth=1280\nheight=720", proxy);
            Assert.Contains("channels=1", proxy);
            Assert.True(File.Exists(Path.Combine(root, "Ep1", "Photos", "P0001.JPG")));
            Assert.DoesNotContain(Directory.GetFiles(root, "*", SearchOption.AllDirectories), f => f.Contains("c0002") && !f.StartsWith(card));
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(root, "Ep1", "Logs")).Single());
            Assert.Contains("C0001.MOV", log);
            Assert.Contains("ZOOM0001.WAV", log);
        }

        [Fact]
        public void ExecAddsTheCardNameOnlyWhenADifferentClipHoldsThePathAndOverwritesOnRequest()
        {
            string root = TestMedia.LoadSettings();
            string first = Path.Combine(root, "card1"), second = Path.Combine(root, "card2");
            // The recordings last 2 s and 1 s; with no exceptions both map to S000_A000_T000.WAV,
            // and IsSameClip tells them apart by duration.
            TestMedia.Write(Path.Combine(first, "ZOOM0001.WAV"), "", TestMedia.Ltc("02:00:00:00", 96000));
            TestMedia.Write(Path.Combine(second, "ZOOM0002.WAV"), "", TestMedia.Ltc("03:00:00:00", 48000));
            File.WriteAllBytes(Path.Combine(first, "P0001.JPG"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });

            new SDReader(first).Exec(false);
            new SDReader(second).Exec(false);
            // Ingesting card 1 again with overwrite must leave just the two files.
            new SDReader(first).Exec(true);

            string day = Path.Combine(root, "Ep1", File.GetLastWriteTime(Path.Combine(first, "ZOOM0001.WAV")).ToString("yyyy-MM-dd"));
            Assert.Equal(new[] { "S000_A000_T000.WAV", "S000_A000_T000_ZOOM0002.WAV" }, Directory.GetFiles(day).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Theory]
        [InlineData(0, "10:20:30:05", "-af pan=mono|c0=c1")]
        [InlineData(1, "10:20:30:05", "-af pan=mono|c0=c0")]
        [InlineData(-1, "01:02:03:04", "")]
        public void ReadLTCTakesTheTimecodeFromTheChannelThatCarriesIt(int channel, string timecode, string channelToUse)
        {
            // The LTC starts 500 samples into 10:20:30:05 on channel 0, channel 1 or neither; with
            // neither, the container's 01:02:03:04 survives and channelToUse stays empty.
            string path = Path.Combine(TestMedia.LoadSettings(), "clip.WAV");
            float[] ltc = TestMedia.Ltc("10:20:30:05", 48000, 500), noise = TestMedia.Noise(48000);
            TestMedia.Write(path, "-timecode 01:02:03:04", channel == 0 ? ltc : noise, channel == 1 ? ltc : noise);

            FileSpecs fs = new FileSpecs(path, false);
            fs.PreProcess();
            fs.ReadLTC();

            Assert.Equal(channel, fs.GetLTCChannel());
            Assert.Equal(timecode, fs.timecode);
            Assert.Equal(channelToUse, fs.channelToUse);
        }
    }
}
