using System;
using System.IO;
using Xunit;

// The PCAN-Basic stand-in and FlashHandler's seed buffer are shared by the whole process, so the
// flash runs must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WCU_Flash.Tests
{
    public static class Samples
    {
        public static string Application => Path.Combine(AppContext.BaseDirectory, "Samples", "application.srec");
        public static string Driver => Path.Combine(AppContext.BaseDirectory, "Samples", "driver.hex");

        /// <summary>
        /// Runs the start as a user would, with no line typed, and returns its exit code and
        /// output.
        /// </summary>
        public static (int, string) Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            int exitCode = Program.Run(args, new StringReader(""), TextWriter.Synchronized(output));
            return (exitCode, output.ToString());
        }
    }
}
