/*
 * Dispatches on the first argument: ingest loads the settings and runs a card reader over a
 * folder, sync loads the settings and processes a timeline, printing the outcome; anything else
 * prints usage and exits with 1.
 */
namespace PostProApp
{
    using System;

    /// <summary>
    /// The start: ingests a card, or syncs external sound onto an exported timeline.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 3 && args[0] == "ingest")
            {
                ProjectSettings.Load(args[1]);
                // A fourth argument other than overwrite is ignored, and ingest returns 0 unless
                // it throws.
                new SDReader(args[2]).Exec(args.Length > 3 && args[3] == "overwrite");
                return 0;
            }

            // Sync takes exactly three arguments; more fall through to the usage text.
            if (args.Length == 3 && args[0] == "sync")
            {
                ProjectSettings.Load(args[1]);
                bool succeeded = new FCPXML(args[2]).Process();
                Console.WriteLine(succeeded ? "Sync succeeded" : "Sync failed");
                return succeeded ? 0 : 1;
            }

            Console.WriteLine("Usage: PostProApp ingest SETTINGS.xml CARD_FOLDER [overwrite]");
            Console.WriteLine("       PostProApp sync SETTINGS.xml TIMELINE.xml");
            return 1;
        }
    }
}
