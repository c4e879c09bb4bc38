namespace PostProApp
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Runs FFmpeg and ffprobe from the PATH.
    /// </summary>
    static class Tools
    {
        /// <summary>
        /// Runs FFmpeg with that argument string and waits for it; a non-zero exit does not throw.
        /// </summary>
        public static void RunFFmpeg(string args)
        {
            Run("ffmpeg", args);
        }

        /// <summary>
        /// Runs a program, waits for it and returns what it wrote to standard output
        /// </summary>
        public static byte[] Run(string program, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            using (MemoryStream output = new MemoryStream())
            {
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                return output.ToArray();
            }
        }

        /// <summary>
        /// Decodes count samples of one audio channel at 48 kHz, from sample start on; samples
        /// before the file's start or after its end are silence.
        /// </summary>
        public static float[] ReadPCM(string path, int channel, long start, int count)
        {
            float[] pcm = new float[count];
            int skipped = (int)Math.Max(0, -start);
            byte[] data = Run("ffmpeg", $"-v error -i \"{path}\" -vn -af aresample=48000,pan=mono|c0=c{channel},atrim=start_sample={start + skipped}:end_sample={start + count} -f f32le -");
            Buffer.BlockCopy(data, 0, pcm, skipped * sizeof(float), Math.Min(data.Length, (count - skipped) * sizeof(float)));
            return pcm;
        }
    }
}
