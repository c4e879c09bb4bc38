namespace PostProApp
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// One card or project file: its type and date, what ffprobe reads of it, its timecode (the
    /// container's, or LTC on an audio channel) and the metadata that the ingest stamps on it.
    /// </summary>
    class FileSpecs
    {
        public enum FileType { Video, Audio, Photo, Other }

        // Timecode runs at 24 frames per second and audio is read at 48 kHz: 2000 samples a frame.
        public const int FPS = 24;
        public const int SamplesPerFrame = 48000 / FPS;
        private const int FramesPerDay = 24 * 60 * 60 * FPS;

        public string scene = "000";
        public string angle = "000";
        public string take = "000";
        public bool mos = false;
        public bool amb = false;
        public string comment;
        public string album;
        public string timecode = "00:00:00:00";
        public string channelToUse = "";

        private string filePath;
        private bool testing;
        private FileType fileType = FileType.Other;
        private DateTime date;
        private int channels;
        private double duration;
        private int ltcChannel = -1;

        public FileSpecs(string filePath, bool testing)
        {
            this.filePath = filePath;
            this.testing = testing;
        }

        /// <summary>
        /// Reads the type from the extension, the date, and for video and audio what ffprobe tells:
        /// channel count, duration and the container's timecode
        /// </summary>
        public void PreProcess()
        {
            switch (Path.GetExtension(filePath))
            {
                case ".MOV": case ".MP4": fileType = FileType.Video; break;
                case ".WAV": case ".MP3": fileType = FileType.Audio; break;
                case ".JPG": case ".RAF": case ".SRW": fileType = FileType.Photo; break;
            }

            date = File.GetLastWriteTime(filePath);
            if (fileType != FileType.Video && fileType != FileType.Audio) return;

            string probe = Encoding.UTF8.GetString(Tools.Run("ffprobe", "-v error -show_entries stream=channels:stream_tags=timecode:format=duration:format_tags=timecode -of default=nw=1 \"" + filePath + "\""));
            foreach (string line in probe.Split('\n'))
            {
                string[] entry = line.Trim().Split('=', 2);
                if (entry[0] == "channels" && channels == 0) channels = int.Parse(entry[1]);
                else if (entry[0] == "duration") duration = double.Parse(entry[1], CultureInfo.InvariantCulture);
                else if (entry[0] == "TAG:timecode") timecode = entry[1];
            }
        }

        /// <summary>
        /// Looks for LTC in the first ten seconds of each audio channel in turn; the first that carries
        /// it gives the timecode, and the proxy keeps only the other channel, the camera's scratch
        /// sound
        /// </summary>
        public void ReadLTC()
        {
            for (int c = 0; c < channels; c++)
            {
                int frames = DecodeLTC(Tools.ReadPCM(filePath, c, 0, 10 * 48000));
                if (frames < 0) continue;

                ltcChannel = c;
                timecode = FramesToTimecode(frames);
                channelToUse = $"-af pan=mono|c0=c{(c == 0 ? 1 : 0)}";
                return;
            }
        }

        /// <summary>
        /// Decodes SMPTE LTC: biphase mark code, where every bit starts with a level change and a 1
        /// has another halfway, in 80-bit frames that end in a sync word. Returns the timecode, in
        /// frames, of the frame under way at the first sample, or -1 when there is no valid frame.
        /// </summary>
        private static int DecodeLTC(float[] pcm)
        {
            const int bitLength = SamplesPerFrame / 80;
            float threshold = pcm.Max(x => Math.Abs(x)) / 4;
            UInt128 bits = 0;
            bool high = pcm[0] > 0, halfBit = false;
            int lastChange = 0, candidate = -1;

            for (int i = 0; i < pcm.Length; i++)
            {
                if (high ? pcm[i] > -threshold : pcm[i] < threshold) continue;
                high = !high;
                bool isShort = i - lastChange < bitLength * 3 / 4;
                lastChange = i;

                // Two half-bit intervals make a 1, a whole one a 0.
                halfBit = isShort && !halfBit;
                if (halfBit) continue;
                bits = (bits >> 1) | ((UInt128)(isShort ? 1 : 0) << 79);

                // Bits 64 to 79 hold the sync word 0011111111111101.
                if ((ulong)(bits >> 64) != 0xBFFC) continue;
                int Field(int first, int count) => (int)(ulong)(bits >> first) & ((1 << count) - 1);
                int[] units = { Field(0, 4), Field(16, 4), Field(32, 4), Field(48, 4) };
                int ff = units[0] + 10 * Field(8, 2), ss = units[1] + 10 * Field(24, 3);
                int mm = units[2] + 10 * Field(40, 3), hh = units[3] + 10 * Field(56, 2);
                if (units.Any(u => u > 9) || ff >= FPS || ss >= 60 || mm >= 60 || hh >= 24) continue;

                // i is where the next frame starts; a start that is less than half a bit past a
                // frame boundary of the file counts as on it.
                int framesBefore = (i - bitLength / 2 + SamplesPerFrame - 1) / SamplesPerFrame;
                int frameUnderWay = (((hh * 60 + mm) * 60 + ss) * FPS + ff + 1 - framesBefore + FramesPerDay) % FramesPerDay;

                // Two frames in a row must agree.
                if (frameUnderWay == candidate) return frameUnderWay;
                candidate = frameUnderWay;
            }

            return -1;
        }

        /// <summary>
        /// The comment and album that the ingest stamps as title and album
        /// </summary>
        public void CreateFileStamp()
        {
            comment = $"scene{scene} angle{angle} take{take}";
            album = ProjectSettings.projectName;
        }

        /// <summary>
        /// The timecode moved by a number of frames, wrapping at 24 hours
        /// </summary>
        public string GetTimecodePlus(int frames)
        {
            return FramesToTimecode(TimecodeToFrames(timecode) + frames);
        }

        public static int TimecodeToFrames(string tc)
        {
            int[] parts = tc.Split(':', ';').Select(int.Parse).ToArray();
            return ((parts[0] * 60 + parts[1]) * 60 + parts[2]) * FPS + parts[3];
        }

        public static string FramesToTimecode(int frames)
        {
            frames = (frames % FramesPerDay + FramesPerDay) % FramesPerDay;
            return $"{frames / (3600 * FPS):00}:{frames / (60 * FPS) % 60:00}:{frames / FPS % 60:00}:{frames % FPS:00}";
        }

        /// <summary>
        /// Whether the file at path is this clip: the same duration and channel count
        /// </summary>
        public bool IsSameClip(string path)
        {
            FileSpecs other = new FileSpecs(path, false);
            other.PreProcess();
            return other.duration == duration && other.channels == channels;
        }

        /// <summary>
        /// Swaps the leading base folder of the path for the proxy folder
        /// </summary>
        public void ReplaceWithProxy(string baseFolder, string proxyFolder)
        {
            filePath = proxyFolder + filePath.Substring(baseFolder.Length);
        }

        public string GetOGFilePath()
        {
            return filePath;
        }

        public FileType GetFileType()
        {
            return fileType;
        }

        public DateTime GetDate()
        {
            return date;
        }

        public int GetLTCChannel()
        {
            return ltcChannel;
        }

        public int GetChannels()
        {
            return channels;
        }

        public int GetNumFrames()
        {
            return (int)Math.Round(duration * FPS);
        }
    }
}
