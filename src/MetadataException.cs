namespace PostProApp
{
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// A metadata exception from the settings file: what replaces the scene, angle, take, MOS and
    /// ambience flags, timecode and output path that the ingest would give a card file.
    /// </summary>
    class MetadataException
    {
        public bool newSAT;
        public int newScene;
        public int newAngle;
        public int newTake;
        public bool newMos;
        public string mos;
        public bool newAmb;
        public string amb;
        public int framesToAddToTC;
        public string outFilePath;

        public MetadataException(XElement exception)
        {
            // An absent attribute leaves its flag false; scene, angle and take share one flag.
            newSAT = new[] { "scene", "angle", "take" }.Any(name => exception.Attribute(name) != null);
            newScene = (int?)exception.Attribute("scene") ?? 0;
            newAngle = (int?)exception.Attribute("angle") ?? 0;
            newTake = (int?)exception.Attribute("take") ?? 0;
            mos = (string)exception.Attribute("mos");
            newMos = mos != null;
            amb = (string)exception.Attribute("amb");
            newAmb = amb != null;
            framesToAddToTC = (int?)exception.Attribute("frames") ?? 0;
            outFilePath = (string)exception.Attribute("out") ?? "";
        }
    }
}
