/*
 * Imports media from a source folder into the project folder. Audio and video files are run
 * through ffmpeg with stream copy, which sets timecode and metadata, and each video also gets a
 * 1280x720 proxy; photos are copied as they are. Before the output path is built, a file's scene,
 * angle, take, mos, amb and timecode can be changed by batch and per-file exceptions from
 * ProjectSettings. Paths come from ProjectSettings templates filled in by GeneralReplacements.
 * Exec must run first, because it sets the overwrite flag and the log path that ExecVideo uses.
 */
namespace PostProApp
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;

    class SDReader
    {
        /// <summary>
        /// The ffmpeg flag set by Exec: "-y" overwrites existing outputs, "-n" leaves them
        /// untouched.
        /// </summary>
        private string owCmd;
        private string sourceFolder;
        private string logPath;

        private bool testing;

        public SDReader(string sourceFolder)
        {
            this.sourceFolder = sourceFolder;
            testing = false;
        }

        /// <summary>
        /// Scans all subfolders of the source folder and handles each matching file in turn.
        /// </summary>
        public void Exec(bool overwrite)
        {
            // Extensions are compared case-sensitively, so a file ending in ".mov" in lower case
            // is not picked up.
            string[] extensions = { ".MOV", ".WAV", ".MP4", ".JPG", ".RAF", ".SRW", ".MP3" };
            IEnumerable<string> srcFiles = Directory
                .EnumerateFiles(sourceFolder, "*.*", SearchOption.AllDirectories)
                .Where(s => extensions.Any(ext => ext == Path.GetExtension(s)));

            owCmd = (overwrite ? "-y" : "-n");
            // One log file per run, named by the run's start time and placed in a Logs subfolder
            // of the base folder.
            logPath = Path.Combine(ProjectSettings.baseFolder, "Logs/Log " + DateTime.Now.ToString("yyMMdd HH.mm.ss") + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));

            // Counts every listed file, including those that are neither audio, video nor photo,
            // so the indices in the log can skip numbers.
            int i = 0;
            foreach (string fname in srcFiles)
            {
                FileSpecs fs = new FileSpecs(fname, false);
                fs.PreProcess();

                if (fs.GetFileType() == FileSpecs.FileType.Video || fs.GetFileType() == FileSpecs.FileType.Audio)
                {
                    // ReadLTC runs first because ExecVideo picks the path template and proxy path
                    // from GetLTCChannel.
                    fs.ReadLTC();
                    ExecVideo(fs, i);
                }
                else if(fs.GetFileType() == FileSpecs.FileType.Photo)
                {
                    ExecPhoto(fs, overwrite, i);
                }

                i++;
            }
        }

        /// <summary>
        /// Moves a photo from the SD card to the project folder
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="overwrite"></param>
        private void ExecPhoto(FileSpecs fs, bool overwrite, int fileIndex)
        {
            // Photos always use the template chosen with ltc set to false.
            string metaDataPath = GetCustomPath(fs, false);

            string fPath = Path.Combine(ProjectSettings.baseFolder, metaDataPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fPath));
            // Without the overwrite flag, File.Copy throws if the target exists.
            File.Copy(fs.GetOGFilePath(), fPath, overwrite);
        }

        /// <summary>
        /// Applies the metadata exceptions, picks a unique output path, rewrites the file with
        /// ffmpeg, then makes a proxy for video and appends a log entry.
        /// </summary>
        private void ExecVideo(FileSpecs fs, int fileIndex)
        {
            string debugInfo = "";

            // The file stamp is created before the exceptions are looked up.
            fs.CreateFileStamp();

            // Create a batch exception for the file, if one exists
            MetadataException batchEx = ProjectSettings.GetBatchException(fs);
            // The batch exception is applied first and the per-file exception second, so per-file
            // mos and amb values replace batch ones, and both timecode shifts go through
            // GetTimecodePlus in that order.
            if (batchEx != null)
            {
                if (batchEx.newMos)
                {
                    fs.mos = batchEx.mos == "1";
                }

                if (batchEx.newAmb)
                {
                    fs.amb = batchEx.amb == "1";
                }

                fs.timecode = fs.GetTimecodePlus(batchEx.framesToAddToTC);
            }

            // Create an exception for the file, if one exists
            MetadataException metaEx = ProjectSettings.GetException(fs);
            if (metaEx != null)
            {
                if (metaEx.newSAT)
                {
                    // Values are padded to three digits, e.g. 7 becomes "007", matching the form
                    // used in the rebuilt comment.
                    fs.scene = metaEx.newScene.ToString().PadLeft(3, '0');
                    fs.angle = metaEx.newAngle.ToString().PadLeft(3, '0');
                    fs.take = metaEx.newTake.ToString().PadLeft(3, '0');
                    fs.comment = $"scene{fs.scene} angle{fs.angle} take{fs.take}";
                }

                if (metaEx.newMos)
                {
                    fs.mos = metaEx.mos == "1";
                }

                if (metaEx.newAmb)
                {
                    fs.amb = metaEx.amb == "1";
                }

                fs.timecode = fs.GetTimecodePlus(metaEx.framesToAddToTC);
            }

            // An LTC channel of -1 selects the template for files without LTC.
            string ffMpegMetaDataPath = GetCustomPath(fs, fs.GetLTCChannel() != -1);
            // A non-empty outFilePath in the per-file exception replaces the template-built
            // relative path entirely.
            if(metaEx != null) { if ( metaEx.outFilePath != "" ) ffMpegMetaDataPath = metaEx.outFilePath; }
            string fPath = Path.Combine(ProjectSettings.baseFolder, ffMpegMetaDataPath);
            
            // When a different clip already exists at the target, the original base name is
            // appended, e.g. "S001_T002.mov" from "A001.mov" becomes "S001_T002_A001.mov".
            if (File.Exists(fPath) && !fs.IsSameClip(fPath)) // Add a unique identifier if the file already exists
            {
                string filepath = Path.GetDirectoryName(ffMpegMetaDataPath);

                string filename = Path.GetFileNameWithoutExtension(ffMpegMetaDataPath);
                string ext = Path.GetExtension(ffMpegMetaDataPath);
                filename += "_" + Path.GetFileNameWithoutExtension(fs.GetOGFilePath());

                ffMpegMetaDataPath = Path.Combine(filepath, filename + ext);

                debugInfo += "Warning: a different file with the same SAT metadata, but a different OG filename already exists; adding unique identifier";
            }

            string updatedfPath = Path.Combine(ProjectSettings.baseFolder, ffMpegMetaDataPath);
            Directory.CreateDirectory(Path.GetDirectoryName(updatedfPath));

            string ffMpegCMD = $"{owCmd} -i \"" + fs.GetOGFilePath() + "\" -c copy -timecode \"" + EscapeArg(fs.timecode) + "\" -metadata title=\"" + EscapeArg(fs.comment)
                              + "\" -metadata album=\"" + EscapeArg(fs.album) + "\" -metadata copyright=\"" + EscapeArg(ProjectSettings.copyright) + "\" \"" + updatedfPath + "\"";

            // An ffmpeg failure is only recorded in debugInfo and shows up in the log, and
            // processing of the file continues.
            try
            {
                Tools.RunFFmpeg(ffMpegCMD);
            }
            catch(Exception e)
            {
                debugInfo += $"Error {e}";
            }

            if (fs.GetFileType() == FileSpecs.FileType.Video)
            {
                // The proxy path is built from the relative output path, which replaces the
                // [filepath] placeholder.
                string proxyPath = Path.Combine(ProjectSettings.baseFolder, GetProxyPath(fs, ffMpegMetaDataPath, fs.GetLTCChannel() != -1));
                Directory.CreateDirectory(Path.GetDirectoryName(proxyPath));
                // Decoding, resizing and encoding all run on NVIDIA hardware through cuvid and
                // nvenc, with the source being the freshly written output file; fs.channelToUse is
                // inserted into the command unquoted.
                string cmd = $"{owCmd} -hwaccel cuvid -c:v hevc_cuvid -resize 1280x720 -i \"" + updatedfPath + "\" -c:v hevc_nvenc -cq 21 " + fs.channelToUse + " \"" + proxyPath + "\"";

                Tools.RunFFmpeg(cmd);

                using (StreamWriter sw = File.AppendText(logPath))
                {
                    sw.WriteLine($"File {fileIndex}: {fs.GetOGFilePath()}" + "\n" + "Timecode: " + fs.timecode + "\n" + "ffmpeg online: " + ffMpegCMD + "\n" + "ffmpeg offline: " + cmd + "\n" + debugInfo + "\n");
                }
            }
            else if(fs.GetFileType() == FileSpecs.FileType.Audio)
            {
                // Audio gets the same log entry without a proxy command, because no proxy is made
                // for it.
                using (StreamWriter sw = File.AppendText(logPath))
                {
                    sw.WriteLine($"File {fileIndex}: {fs.GetOGFilePath()}" + "\n" + "Timecode: " + fs.timecode + "\n" + "ffmpeg online: " + ffMpegCMD + "\n" + debugInfo + "\n");
                }
            }
        }

        /// <summary>
        /// Escapes a value so it stays inside one quoted command line argument
        /// </summary>
        private static string EscapeArg(string value)
        {
            // Quotes are escaped and any trailing backslashes are doubled so they cannot escape
            // the closing quote: say "hi" becomes say \"hi\", and a\ becomes a\\.
            if (value == null) return null;
            string escaped = value.Replace("\"", "\\\"");
            int trailing = escaped.Length - escaped.TrimEnd('\\').Length;
            return escaped + new string('\\', trailing);
        }

        private string GetCustomPath(FileSpecs fs, bool ltc)
        {
            // Precedence runs photo, then amb, then the LTC choice, since each later assignment
            // replaces the earlier one.
            string pathTemplate = (ltc ? ProjectSettings.filePath : ProjectSettings.filePathNoLTC);
            if (fs.amb) pathTemplate = ProjectSettings.filePathAmb;
            if (fs.GetFileType() == FileSpecs.FileType.Photo) pathTemplate = ProjectSettings.filePathPhoto;
            pathTemplate = GeneralReplacements(pathTemplate, fs);

            return pathTemplate;
        }

        private string GetProxyPath(FileSpecs fs, string fullpath, bool ltc)
        {
            string pathTemplate = ProjectSettings.proxyPath;
            pathTemplate = GeneralReplacements(pathTemplate, fs);

            // Replaced after the general placeholders, so text inside the inserted path is not
            // itself treated as a placeholder.
            pathTemplate = pathTemplate.Replace("[filepath]", fullpath);

            return pathTemplate;
        }

        private string GeneralReplacements(string pathTemplate, FileSpecs fs)
        {
            // Each placeholder is replaced everywhere in the template; [mos] and [amb] become
            // "_MOS" or "_AMB" when set and vanish otherwise, and [ext] keeps its leading dot.
            pathTemplate = pathTemplate.Replace("[projectName]", ProjectSettings.projectName)
                                            .Replace("[type]", fs.GetFileType().ToString())
                                            .Replace("[yyyy-mm-dd]", fs.GetDate().ToString("yyyy-MM-dd"))
                                            .Replace("[yymmdd]", fs.GetDate().ToString("yyMMdd"))
                                            .Replace("[scene]", fs.scene)
                                            .Replace("[angle]", fs.angle)
                                            .Replace("[take]", fs.take)
                                            .Replace("[mos]", fs.mos ? "_MOS" : "")
                                            .Replace("[amb]", fs.amb ? "_AMB" : "")
                                            .Replace("[og]", Path.GetFileNameWithoutExtension(fs.GetOGFilePath()))
                                            .Replace("[ext]", Path.GetExtension(fs.GetOGFilePath()));

            return pathTemplate;
        }
    }
}
