using System;
using System.IO;
using System.Linq;
using System.Text;

// The tests share ProjectSettings, which is static.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PostProApp.Tests
{
    /// <summary>
    /// Makes the tests' input: LTC and noise as 48 kHz samples, media files through ffmpeg, settings.
    /// </summary>
    static class TestMedia
    {
        /// <summary>
        /// SMPTE LTC at 24 fps from this timecode on; its first frame starts lead samples before the
        /// first sample.
        /// </summary>
        public static float[] Ltc(string timecode, int count, int lead = 0)
        {
            float[] pcm = new float[lead + count + FileSpecs.SamplesPerFrame];
            float level = 0.5f;
            for (int frame = FileSpecs.TimecodeToFrames(timecode), pos = 0; pos + FileSpecs.SamplesPerFrame <= pcm.Length; frame++)
            {
                int f = frame % 24, s = frame / 24 % 60, m = frame / 1440 % 60, h = frame / 86400;
                UInt128 bits = (UInt128)0xBFFC << 64 | (ulong)(f % 10) | (ulong)(f / 10) << 8 | (ulong)(s % 10) << 16
                    | (ulong)(s / 10) << 24 | (ulong)(m % 10) << 32 | (ulong)(m / 10) << 40 | (ulong)(h % 10) << 48 | (ulong)(h / 10) << 56;
                for (int k = 0; k < 80; k++)
                {
                    level = -level;
                    for (int i = 0; i < 25; i++, pos++)
                    {
                        if (i == 12 && ((bits >> k) & 1) == 1) level = -level;
                        pcm[pos] = level;
                    }
                }
            }

            return pcm.Skip(lead).Take(count).ToArray();
        }

        public static float[] Noise(int count, int seed = 1)
        {
            Random random = new Random(seed);
            return Enumerable.Range(0, count).Select(_ => (float)random.NextDouble() - 0.5f).ToArray();
        }

        /// <summary>
        /// Writes the channels as the audio of a file; options add inputs and output options.
        /// </summary>
        public static void Write(string path, string options, params float[][] channels)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string raw = path + ".f32";
            using (BinaryWriter writer = new BinaryWriter(File.Create(raw)))
            {
                for (int i = 0; i < channels[0].Length; i++)
                {
                    foreach (float[] channel in channels) writer.Write(channel[i]);
                }
            }

            Tools.RunFFmpeg($"-v error -y -f f32le -ar 48000 -ac {channels.Length} -i \"{raw}\" {options} \"{path}\"");
            File.Delete(raw);
        }

        public static string Probe(string path)
        {
            return Encoding.UTF8.GetString(Tools.Run("ffprobe", $"-v error -show_entries stream=codec_name,width,height,channels:stream_tags=timecode:format_tags -of default=nw=1 \"{path}\""));
        }

        /// <summary>
        /// A new folder with settings for a project in it, loaded
        /// </summary>
        public static string LoadSettings(string exceptions = "")
        {
            string root = Path.Combine(Path.GetTempPath(), "PostProApp", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "settings.xml"), $@"<settings>
  <projectName>Ep1</projectName><baseFolder>{root}/Ep1</baseFolder><baseFolderProxy>{root}/Proxies/Ep1</baseFolderProxy>
  <copyright>Test copyright</copyright><filePath>[yyyy-mm-dd]/S[scene]_A[angle]_T[take][mos][ext]</filePath>
  <filePathNoLTC>NoLTC/[og][ext]</filePathNoLTC><filePathAmb>Amb/[og][ext]</filePathAmb><filePathPhoto>Photos/[og][ext]</filePathPhoto>
  <proxyPath>../Proxies/[projectName]/[filepath]</proxyPath><DatabaseXMLPath>{root}/database.xml</DatabaseXMLPath>{exceptions}
</settings>");
            ProjectSettings.Load(Path.Combine(root, "settings.xml"));
            return root;
        }
    }
}
