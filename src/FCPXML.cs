/*
 * Adds synced sound to an XML edit sequence. For each audio clipitem whose source file is a
 * scanned video with a valid sync-sound pair, it places one clip per audio channel on four new
 * audio tracks. Each clip is shifted by the pair's frame offset and by a sample offset, which is
 * either read from the database XML or computed and then stored there. Process drives the flow:
 * CreateFileDict scans the project folders first, then the sequence is walked, and at the end the
 * database, a semicolon-separated sync list and the changed sequence are written out. The database
 * is loaded once in the constructor and shared by every lookup.
 */
namespace PostProApp
{
    using System.Xml.Linq;
    using System.IO;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    class FCPXML
    {
        /// <summary>
        /// Path of the input sequence XML; Process both loads it and derives the two output file
        /// names from it.
        /// </summary>
        private string fcpxml;

        /// <summary>
        /// Maps a bare file name to its full forward-slash path; a later file with the same name
        /// overwrites the earlier entry, so the last one scanned wins.
        /// </summary>
        private Dictionary<string, string> filePaths;
        /// <summary>
        /// Keyed by the video path read after ReplaceWithProxy, which is the same string stored in
        /// filePaths, so the lookup in Process can use a filePaths value directly.
        /// </summary>
        private Dictionary<string, SyncSoundAVPair> videoFileToPair;

        string baseFolder;
        string baseFolderProxy;

        /// <summary>
        /// Rebuilt for every folder in CreateFileDict, so a video is only paired with audio from
        /// its own folder.
        /// </summary>
        List<FileSpecs> vfiles;
        List<FileSpecs> afiles;
        
        /// <summary>
        /// The sync-offset database; Process adds new entries to it and writes the whole element
        /// back to the same path.
        /// </summary>
        XElement database;
        /// <summary>
        /// A deferred query over the database, so entries added later with database.Add are also
        /// seen by later lookups in the same run.
        /// </summary>
        IEnumerable<XElement> entries;

        /// <summary>
        /// XElement.Load throws if the database file is missing or malformed, so that file must
        /// already exist before an instance is built.
        /// </summary>
        public FCPXML(string fcpxml)
        {
            this.fcpxml = fcpxml;
            baseFolder = ProjectSettings.baseFolder;
            baseFolderProxy = ProjectSettings.baseFolderProxy;
            database = XElement.Load(ProjectSettings.DatabaseXMLPath);
            entries = database.Elements("entry");
        }

        /// <summary>
        /// Create a dictionary of file names, complete with path
        /// </summary>
        private void CreateFileDict()
        {
            // Creates an empty dictionary for matching videos with pairs
            videoFileToPair = new Dictionary<string, SyncSoundAVPair>();
            // Both dictionaries are replaced on each call, so results from any earlier scan are
            // discarded.
            filePaths = new Dictionary<string, string>();

            // Iterates over every subfolder
            foreach (string dir in Directory.GetDirectories(baseFolder, "*.*", SearchOption.AllDirectories))
            {
                // The files directly in this folder
                IEnumerable<string> currentFiles = Directory.EnumerateFiles(dir, "*.*", SearchOption.TopDirectoryOnly);

                // GetDirectories with AllDirectories lists only subfolders, so files lying
                // directly in baseFolder are never scanned.
                vfiles = new List<FileSpecs>();
                afiles = new List<FileSpecs>();

                foreach (string fname in currentFiles)
                {
                    // Backslashes become forward slashes so the stored names and paths use the
                    // same separator as the pathurl values that Process splits on '/'.
                    FileSpecs fs = new FileSpecs(fname.Replace('\\', '/'), false);

                    // PreProcess runs before GetFileType is read; files that are neither audio nor
                    // video fall through both branches and are ignored.
                    fs.PreProcess();
                    if(fs.GetFileType() == FileSpecs.FileType.Audio)
                    {
                        filePaths[Path.GetFileName(fs.GetOGFilePath())] = fs.GetOGFilePath();
                        afiles.Add(fs);
                    }
                    else if(fs.GetFileType() == FileSpecs.FileType.Video)
                    {
                        // ReplaceWithProxy runs before the path is read, so both dictionaries
                        // record the path as it is after that call.
                        fs.ReplaceWithProxy(baseFolder, baseFolderProxy);
                        filePaths[Path.GetFileName(fs.GetOGFilePath())] = fs.GetOGFilePath();
                        vfiles.Add(fs);
                    }
                }

                for (int iv = 0; iv < vfiles.Count; iv++)
                {
                    // Each video is tried against every audio file of the same folder; only pairs
                    // that report IsValid are kept.
                    SyncSoundAVPair av = new SyncSoundAVPair(vfiles[iv], afiles);
                    if (av.IsValid())
                    {
                        // Dictionary.Add throws on a duplicate key, which cannot happen here
                        // unless two scanned videos report the same path.
                        videoFileToPair.Add(vfiles[iv].GetOGFilePath(), av);
                    }
                }
            }
        }

        private void CreateAVPairs()
        {
            foreach (string dir in Directory.GetDirectories(baseFolder, "*.*", SearchOption.AllDirectories))
            {
                for (int iv = 0; iv < vfiles.Count; iv++)
                {
                    SyncSoundAVPair av = new SyncSoundAVPair(vfiles[iv], afiles);
                    if (av.IsValid())
                    {
                        videoFileToPair.Add(vfiles[iv].GetOGFilePath(), av);
                    }
                }
            }
        }

        /// <summary>
        /// Process the FCPXML
        /// </summary>
        /// <returns>bool true if was successfully processed</returns>
        public bool Process()
        {
            // Must run before the sequence is walked, because the clip matching reads filePaths
            // and videoFileToPair.
            CreateFileDict();
            XElement fcpxmlXDoc = XElement.Load(fcpxml);

            // Every frame-to-millisecond conversion below uses this one rate, including those for
            // the shifted audio in and out points.
            float timeBase = FileSpecs.FPS;

            // Expects a sequence/media/audio path under the root; if any of these elements is
            // missing, this throws.
            XElement audioTracks = fcpxmlXDoc.Element("sequence").Element("media").Element("audio");
            IEnumerable<XElement> atracks = audioTracks.Elements("track");

            // from source clipitem file id -> actual file path
            Dictionary<string, string> fileIDToPath = new Dictionary<string, string>();

            IEnumerable<XElement> files = fcpxmlXDoc.Descendants("file");
            foreach (XElement file in files)
            {
                // A file element without pathurl is skipped; clips that reference its id still
                // resolve through any other file element with the same id that has one.
                if(file.Element("pathurl") != null) fileIDToPath[file.Attribute("id").Value] = file.Element("pathurl").Value;
            }

            // One track per audio channel index: channel c goes to newTracks[c].
            XElement[] newTracks = new XElement[] { CreateNewAudioTrack(), CreateNewAudioTrack(), CreateNewAudioTrack(), CreateNewAudioTrack() };

            // Header of the semicolon-separated sync list; every row appended below follows the
            // same columns and ends with ";\n".
            string syncTXT = "\"Track\";\"StartTime\";\"Length\";\"PlayRate\";\"Looped\";\"MediaType\";\"FileName\";\"StreamStart\";\"StreamLength\";\"FadeTimeIn\";\"FadeTimeOut\";\"SustainGain\";\n";

            // Running index that makes the generated clipitem, masterclip and file ids unique
            // across matched clips.
            int ppa_ind = 0;

            foreach (XElement atrack in atracks)
            {
                foreach (XElement aclip in atrack.Elements("clipitem"))
                {
                    string srcFileID = aclip.Element("file").Attribute("id").Value;
                    string[] srcPathSegments = fileIDToPath[srcFileID].Split('/');
                    string srcClipFileName = srcPathSegments[srcPathSegments.Length - 1];

                    if (filePaths.ContainsKey(srcClipFileName))
                    {
                        string fpath = filePaths[srcClipFileName];

                        // With a time base of 24, start 48 and end 120 give a start of 2000 ms and
                        // a length of 5000 − 2000 = 3000 ms.
                        float startInMs = FrameToMS(aclip.Element("start").Value, timeBase);
                        float lengthInMs = FrameToMS(aclip.Element("end").Value, timeBase) - FrameToMS(aclip.Element("start").Value, timeBase);

                        // A VIDEO row on track 0 for the matched clip; the clip's in and out
                        // frames, converted to milliseconds, fill the StreamStart and StreamLength
                        // columns.
                        syncTXT += "0;" + $"{startInMs};" + $"{lengthInMs};" + "1.000000;TRUE;VIDEO;\"" + fpath +  "\";" + $"{FrameToMS(aclip.Element("in").Value, timeBase)};"
                           + string.Format("{0};", FrameToMS(aclip.Element("out").Value, timeBase)) + "10.0; 10.0; 1.0;\n";

                        // Only videos that got a valid sync pair during the scan receive audio
                        // rows and new clips.
                        if (videoFileToPair.ContainsKey(fpath))
                        {
                            SyncSoundAVPair avPair = videoFileToPair[fpath];
                            if (avPair != null)
                            {
                                // Frames added to the clip's in and out to reach the matching
                                // point in the audio file.
                                int frameOffset = avPair.GetFrameOffset();

                                try
                                {
                                    for (int c = 0; c < avPair.GetAChannels(); c++)
                                    {
                                        // Channel, start and end define the cache key together
                                        // with both file paths, so a clip reused with the same in
                                        // and out hits the cache.
                                        int start = avPair.GetStartSample(FrameToMS(aclip.Element("in").Value, timeBase));
                                        // Together with start, this is half of the sample range
                                        // used both as the cache key and as the input to
                                        // GetSampleOffset.
                                        int end = avPair.GetEndSample(FrameToMS(aclip.Element("out").Value, timeBase));
                                        int ret = 0;

                                        // Stays false unless a stored syncpoint matches this video
                                        // file, audio file, channel and sample range; if several
                                        // match, the last one read wins.
                                        bool alreadyComputed = false;
                                        foreach (XElement entry in entries)
                                        {
                                            // Entries are matched on the exact path strings, so
                                            // the same file stored under a different spelling of
                                            // its path is not found.
                                            if (entry.Element("vfile").Value == avPair.VFile().GetOGFilePath() && entry.Element("afile").Value == avPair.AFile().GetOGFilePath())
                                            {
                                                foreach (XElement segment in entry.Elements("syncpoint"))
                                                {
                                                    // The explicit string cast of the c attribute gives
                                                    // null when it is absent, so a syncpoint without a
                                                    // channel attribute never matches.
                                                    if (segment.Attribute("s").Value == start.ToString() && segment.Attribute("e").Value == end.ToString() && (string)segment.Attribute("c") == c.ToString())
                                                    {
                                                        alreadyComputed = true;
                                                        ret = int.Parse(segment.Attribute("r").Value);
                                                    }
                                                }

                                            }
                                        }

                                        if (!alreadyComputed)
                                        {
                                            // The offset is computed only on a cache miss; the
                                            // result becomes a new entry holding this single
                                            // syncpoint.
                                            ret = avPair.GetSampleOffset(c, start, end);
                                            XElement entry = new XElement("entry",
                                                new XElement("vfile", avPair.VFile().GetOGFilePath()),
                                                new XElement("afile", avPair.AFile().GetOGFilePath()),
                                                new XElement("syncpoint",
                                                    new XAttribute("s", start.ToString()),
                                                    new XAttribute("e", end.ToString()),
                                                    new XAttribute("r", ret.ToString()),
                                                    new XAttribute("c", c.ToString())
                                                )
                                            );
                                            // Added to the live database, so a later clip with the
                                            // same files, channel and range hits the cache within
                                            // this run.
                                            database.Add(entry);
                                        }

                                        // Converts the sample offset to milliseconds at 48000
                                        // samples a second, e.g. 2400 samples gives 2400 / 48000 ×
                                        // 1000 = 50 ms.
                                        float asyncOffset = ((float)ret) / 48000 * 1000;

                                        // An AUDIO row on track c + 1 with the same timeline start
                                        // and length as the video row; its stream start and end
                                        // are the in and out points shifted by frameOffset,
                                        // converted to ms, plus asyncOffset.
                                        syncTXT += $"{c + 1};" + $"{startInMs};" + $"{lengthInMs};" + "1.000000;TRUE;AUDIO;\"" + avPair.AFile().GetOGFilePath() + "\";" + $"{FrameToMS(int.Parse(aclip.Element("in").Value) + frameOffset, timeBase) + asyncOffset};" + $"{FrameToMS(int.Parse(aclip.Element("out").Value) + frameOffset, timeBase) + asyncOffset}"
                                          + ";10.0; 10.0; 1.0;\n";


                                        // Ticks: 10584000000 a frame, 5292000 a sample (2000 samples a frame).
                                        XElement newClip = new XElement("clipitem",
                                            new XAttribute("id", $"clipitem-ppa-{ppa_ind}-{c + 1}"),
                                            new XAttribute("premiereChannelType", "mono"),
                                            new XElement("masterclipid",    $"masterclip-ppa-{ppa_ind}"),
                                            new XElement("name", Path.GetFileName(avPair.AFile().GetOGFilePath())),
                                            new XElement("enabled", "TRUE"),
                                            new XElement("duration", int.Parse(aclip.Element("end").Value) - int.Parse(aclip.Element("start").Value)),
                                            new XElement("rate", new XElement("timebase", "24"), new XElement("ntsc", true)),
                                            new XElement("start", aclip.Element("start").Value),
                                            new XElement("end", aclip.Element("end").Value),
                                            new XElement("in", (int.Parse(aclip.Element("in").Value) + frameOffset).ToString()),
                                            new XElement("out", (int.Parse(aclip.Element("out").Value) + frameOffset).ToString()),
                                            new XElement("pproTicksIn", ( (double.Parse(aclip.Element("in").Value) + frameOffset) * 44100 * 240000 + ret * 5292000.0).ToString()),
                                            new XElement("pproTicksOut", ( (int.Parse(aclip.Element("out").Value) + frameOffset) * 10584000000L + ret * 5292000L).ToString()),
                                            new XElement("file",
                                                new XAttribute("id", $"file-ppa-{ppa_ind}-{c + 1}"),
                                                new XElement("name", Path.GetFileName(avPair.AFile().GetOGFilePath())),
                                                new XElement("pathurl", "file://localhost/" + avPair.AFile().GetOGFilePath().Replace(":", "%3a")),
                                                new XElement("rate", new XElement("timebase", "30"), new XElement("ntsc", true)),
                                                new XElement("duration", (avPair.AFile().GetNumFrames() * 29.97).ToString()),
                                                new XElement("timecode", new XElement("rate", new XElement("timebase", "30"), new XElement("ntsc", true)), new XElement("string", "00;00;00;00"), new XElement("frame", "0"), new XElement("displayformat", "DF")),
                                                new XElement("media",
                                                    new XElement("audio",
                                                            new XElement("samplecharacteristics", new XElement("depth", "16"), new XElement("samplerate", "48000")),
                                                            new XElement("channelcount", "1"),
                                                            new XElement("audiochannel", new XElement("sourcechannel", (c+1).ToString()) )
                                                    )
                                                )
                                            ),
                                            new XElement("sourcetrack", new XElement("mediatype", "audio"), new XElement("trackindex", (c + 1).ToString())),
                                            new XElement("loggingInfo", new XElement("description", ""), new XElement("scene", ""), new XElement("shottake", ""), new XElement("lognote", ""), new XElement("good", ""), new XElement("originalvideofilename", ""), new XElement("originalaudiofilename", "")),
                                            new XElement("colorInfo", new XElement("lut", ""), new XElement("lut1", ""), new XElement("asc_sop", ""), new XElement("asc_sat", ""), new XElement("lut2", "")),
                                            new XElement("labels", new XElement("label2", "Caribbean"))
                                            );

                                        // A pair with more than four channels makes this index go
                                        // past the array; the exception ends that clip's channel
                                        // loop in the catch below, keeping the clips already
                                        // added.
                                        newTracks[c].Add(newClip);
                                    }
                                }
                                catch (Exception)
                                {
                                }

                                // Advanced once per matched clip; the clipitem and file ids add the
                                // channel, so all channels of a clip share the master clip id.
                                ppa_ind++;
                            }
                        }
                    }
                }
            }

            // The new tracks are appended after the sequence's existing audio tracks, and only
            // once all clips have been placed on them.
            for (int iv = 0; iv < newTracks.Length; iv++)
            {
                audioTracks.Add(newTracks[iv]);
            }

            // The database is written back on every run, whether or not any new syncpoint was
            // added.
            string databaseText;
            using (var sw = new StringWriter())
            {
                sw.Write(database);
                databaseText = sw.ToString();
            }

            WriteFile(databaseText, ProjectSettings.DatabaseXMLPath);

            // Drops the extension but keeps the folder, e.g. "Edit/cut.xml" becomes "Edit/cut",
            // which then gets "_sync.txt" and "_sync.xml".
            string fcpxmlPath = Path.Combine(Path.GetDirectoryName(fcpxml), Path.GetFileNameWithoutExtension(fcpxml));


            string outText;
            using (var sw = new StringWriter())
            {
                sw.Write(fcpxmlXDoc);
                outText = sw.ToString();
            }

            string syncPath =  fcpxmlPath + "_sync.txt";
            string syncPathXML = fcpxmlPath + "_sync.xml";
            // The && stops after the first failure, so if the sync list cannot be written, the
            // sequence XML is not written and false is returned.
            return WriteFile(syncTXT, syncPath) && WriteFile(outText, syncPathXML);
        }

        /// <summary>
        /// Deletes any existing file and writes the text plus a trailing newline; any exception
        /// from either step yields false instead of being thrown.
        /// </summary>
        private bool WriteFile(string text, string path)
        {
            try
            {
                // file write
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                using (StreamWriter sw = File.CreateText(path))
                {
                    sw.WriteLine(text);
                }
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Convert a string frame number to the MS
        /// </summary>
        /// <param name="frameNum"></param>
        /// <param name="timeBase"></param>
        /// <returns></returns>
        private float FrameToMS(string frameNum, float timeBase)
        {
            // int.Parse throws on a value that is not a plain integer, such as an empty element.
            int frame = int.Parse(frameNum);
            return FrameToMS(frame, timeBase);
        }

        /// <summary>
        /// Convert an integer frame number to the MS
        /// </summary>
        /// <param name="frameNum"></param>
        /// <param name="timeBase"></param>
        /// <returns></returns>
        private float FrameToMS(int frameNum, float timeBase)
        {
            // Float division, so partial frames are kept: frame 36 at a time base of 24 gives 1.5
            // × 1000 = 1500 ms.
            return (frameNum / timeBase) * 1000;
        }

        /// <summary>
        /// Return an empty FCPXML channel element
        /// </summary>
        /// <returns></returns>
        private XElement CreateNewAudioTrack()
        {
            // The track starts with settings only and no clips; Process adds the clipitems for one
            // channel index and then appends the track to the sequence.
            XElement newTrack = new XElement("track",
                            new XAttribute("TL.SQTrackAudioKeyframeStyle", "0"),
                            new XAttribute("TL.SQTrackShy", "0"),
                            new XAttribute("TL.SQTrackExpandedHeight", "25"),
                            new XAttribute("TL.SQTrackExpanded", "0"),
                            new XAttribute("MZ.TrackTargeted", "1"),
                            new XAttribute("PannerCurrentValue", "0.5"),
                            new XAttribute("PannerIsInverted", "true"),
                            new XAttribute("PannerStartKeyframe", " - 91445760000000000,0.5,0,0,0,0,0,0"),
                            new XAttribute("PannerName", "Balance"),
                            new XAttribute("currentExplodedTrackIndex", "0"),
                            new XAttribute("totalExplodedTrackCount", "2"),
                            new XAttribute("premiereTrackType", "Stereo"),
                            new XElement("enabled", "TRUE"),
                            new XElement("locked", "FALSE"),
                            new XElement("outputchannelindex", "2")
                        );

            return newTrack;
        }
    }
}
