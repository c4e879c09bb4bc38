namespace PostProApp
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A video and the external sound file of its folder whose timecode span overlaps it, with the
    /// offsets that line the two up.
    /// </summary>
    class SyncSoundAVPair
    {
        private FileSpecs vfile;
        private FileSpecs afile;

        public SyncSoundAVPair(FileSpecs vfile, List<FileSpecs> afiles)
        {
            this.vfile = vfile;
            int vStart = FileSpecs.TimecodeToFrames(vfile.timecode);
            afile = afiles.FirstOrDefault(a => FileSpecs.TimecodeToFrames(a.timecode) < vStart + vfile.GetNumFrames()
                                            && vStart < FileSpecs.TimecodeToFrames(a.timecode) + a.GetNumFrames());
        }

        public bool IsValid()
        {
            return afile != null;
        }

        public FileSpecs VFile()
        {
            return vfile;
        }

        public FileSpecs AFile()
        {
            return afile;
        }

        /// <summary>
        /// The video's start timecode minus the audio's, in frames: a frame of the video plus this
        /// is the same moment in the audio file
        /// </summary>
        public int GetFrameOffset()
        {
            return FileSpecs.TimecodeToFrames(vfile.timecode) - FileSpecs.TimecodeToFrames(afile.timecode);
        }

        public int GetAChannels()
        {
            return afile.GetChannels();
        }

        /// <summary>
        /// A position in the video as a sample index, no earlier than the first sample that both
        /// files cover
        /// </summary>
        public int GetStartSample(float ms)
        {
            return Math.Max((int)(ms * 48), Math.Max(0, -GetFrameOffset() * FileSpecs.SamplesPerFrame));
        }

        /// <summary>
        /// A position in the video as a sample index, no later than the last sample that both files
        /// cover
        /// </summary>
        public int GetEndSample(float ms)
        {
            return Math.Min((int)(ms * 48), Math.Min(vfile.GetNumFrames(), afile.GetNumFrames() - GetFrameOffset()) * FileSpecs.SamplesPerFrame - 1);
        }

        /// <summary>
        /// The lag in samples, within a frame either side of the frame offset, at which the video's
        /// sound and this channel of the audio file cross-correlate best from start to end (at most
        /// three seconds); positive when the sound comes later in the audio file
        /// </summary>
        public int GetSampleOffset(int channel, int start, int end)
        {
            const int frame = FileSpecs.SamplesPerFrame;
            int length = Math.Clamp(end - start, 0, 3 * 48000);
            float[] video = Tools.ReadPCM(vfile.GetOGFilePath(), 0, start, length);
            float[] audio = Tools.ReadPCM(afile.GetOGFilePath(), channel, start + (long)GetFrameOffset() * frame - frame, length + 2 * frame);

            int best = 0;
            double bestSum = 0;
            for (int lag = -frame; lag <= frame; lag++)
            {
                double sum = 0;
                for (int i = 0; i < length; i++)
                {
                    sum += video[i] * audio[i + lag + frame];
                }

                if (sum > bestSum)
                {
                    bestSum = sum;
                    best = lag;
                }
            }

            return best;
        }
    }
}
