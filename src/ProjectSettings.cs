namespace PostProApp
{
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;

    /// <summary>
    /// The project's settings, loaded from an XML file with one element per field, and its metadata
    /// exceptions: an exception element for one card file, a batch element for every card file whose
    /// path contains its match text.
    /// </summary>
    static class ProjectSettings
    {
        public static string projectName;
        public static string baseFolder;
        public static string baseFolderProxy;
        public static string copyright;
        public static string filePath;
        public static string filePathNoLTC;
        public static string filePathAmb;
        public static string filePathPhoto;
        public static string proxyPath;
        public static string DatabaseXMLPath;

        private static XElement settings;

        public static void Load(string path)
        {
            settings = XElement.Load(path);
            foreach (FieldInfo field in typeof(ProjectSettings).GetFields())
            {
                field.SetValue(null, (string)settings.Element(field.Name));
            }

            // A project's first sync starts from an empty offset database.
            if (!File.Exists(DatabaseXMLPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DatabaseXMLPath)));
                new XElement("database").Save(DatabaseXMLPath);
            }
        }

        /// <summary>
        /// The exception for this card file, matched by its file name, or null
        /// </summary>
        public static MetadataException GetException(FileSpecs fs)
        {
            XElement exception = settings.Elements("exception").FirstOrDefault(e => (string)e.Attribute("file") == Path.GetFileName(fs.GetOGFilePath()));
            return exception == null ? null : new MetadataException(exception);
        }

        /// <summary>
        /// The first batch exception whose match text is in this card file's path, or null
        /// </summary>
        public static MetadataException GetBatchException(FileSpecs fs)
        {
            XElement batch = settings.Elements("batch").FirstOrDefault(e => fs.GetOGFilePath().Contains((string)e.Attribute("match")));
            return batch == null ? null : new MetadataException(batch);
        }
    }
}
