/*
 * Keeps speed-solving levels and timed records in XML files in the current folder. Both shared
 * managers load first. Then exactly one action runs, chosen by the argument count and first word:
 * add a level and save, add a record stamped with the current time and save, or, with no
 * arguments, list everything. Anything else prints usage and exits with 2.
 */
using System;
using System.Globalization;
using MelteRel.Rubic.Timer;

namespace MelteRel.Examples
{
    /// <summary>
    /// Keeps levels and records in the current folder: TimerExample [level NAME MIN MAX | record SECONDS].
    /// </summary>
    public static class TimerExample
    {
        public static int Main(string[] args)
        {
            LevelManager levels = LevelManager.Instance;
            RecordManager records = RecordManager.Instance;
            // Loading before adding lets Save write the stored items together with the new one.
            levels.Load();
            records.Load();

            // The counts must match exactly, so "level" with three words or "record" with none
            // falls through to the usage branch.
            if (args.Length == 4 && args[0] == "level")
            {
                // int.Parse throws on text that is not a whole number, so the program fails
                // instead of saving.
                levels.Levels.Add(new Level { Name = args[1], MinSeconds = int.Parse(args[2]), MaxSeconds = int.Parse(args[3]) });
                levels.Save();
            }
            else if (args.Length == 2 && args[0] == "record")
            {
                // The invariant culture makes "1.5" mean one and a half seconds whatever the
                // machine's locale is.
                records.Add(new RecordItem { HappenTime = DateTime.Now, Span = TimeSpan.FromSeconds(double.Parse(args[1], CultureInfo.InvariantCulture)) });
                records.Save();
            }
            else if (args.Length == 0)
            {
                foreach (Level level in levels.Levels)
                    Console.WriteLine("level {0} {1}-{2} s", level.Name, level.MinSeconds, level.MaxSeconds);
                foreach (RecordItem record in records.Records)
                    Console.WriteLine("record {0} {1}", record.HappenTime, record.Span);
            }
            else
            {
                Console.Error.WriteLine("usage: TimerExample [level NAME MIN MAX | record SECONDS]");
                return 2;
            }
            return 0;
        }
    }
}
