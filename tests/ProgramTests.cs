/*
 * Runs the console program end to end and checks what it prints and the CSV files it writes. Each
 * test builds a temporary folder and may fill its Source subfolder with sample .adr files. It then
 * calls Run with that folder as the current directory and inspects the output and the Results
 * subfolder. NewFolder supplies a folder with an empty Results subfolder; the last test builds its
 * own folder without one. Run swaps process-wide state and restores it in finally, so the next
 * test starts from the original console, directory and culture.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace VellaVel.Tests
{
    // Every test here changes the current directory and the console, so they stay in this one
    // class and run one after another.
    public class ProgramTests
    {
        // Starts the program through its own entry point in Folder, with an empty standard input
        // and the invariant culture, and returns what it printed.
        private static string Run(string Folder)
        {
            // Saves the process-wide settings so the finally block can put them back even if the
            // call throws.
            string OldDirectory = Environment.CurrentDirectory;
            TextWriter OldOut = Console.Out;
            TextReader OldIn = Console.In;
            CultureInfo OldCulture = CultureInfo.CurrentCulture;
            StringWriter Output = new StringWriter();
            try
            {
                Environment.CurrentDirectory = Folder;
                Console.SetOut(Output);
                // With an empty reader, any read from standard input gets end of input at once
                // instead of waiting for a user.
                Console.SetIn(new StringReader(""));
                // The invariant culture keeps printed and written text independent of the
                // machine's regional settings.
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                // Calls the assembly's entry point by reflection with an empty argument array;
                // anything the program throws arrives wrapped in a TargetInvocationException.
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Environment.CurrentDirectory = OldDirectory;
                Console.SetOut(OldOut);
                Console.SetIn(OldIn);
                CultureInfo.CurrentCulture = OldCulture;
            }
            // The console is already restored here, and the writer still holds everything the
            // program printed during the call.
            return Output.ToString();
        }

        private static string NewFolder()
        {
            string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // CreateDirectory also creates Folder itself, so the result is a fresh folder holding
            // only an empty Results subfolder.
            Directory.CreateDirectory(Path.Combine(Folder, "Results"));
            return Folder;
        }

        [Fact]
        public void ConvertsTheExampleIntoOneCsvRowPerTagAndArrayElement()
        {
            string Folder = NewFolder();
            Directory.CreateDirectory(Path.Combine(Folder, "Source"));
            foreach(string Name in new[] { "Line.adr", "Symbols.adr" })
            {
                // The samples are read from a Source folder beside the test assembly, so they must
                // be copied to the build output.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "Source", Name), Path.Combine(Folder, "Source", Name));
            }

            string Output = Run(Folder);

            Assert.Contains("DB: \"LINE01\" with 5 tags", Output);
            Assert.Contains("Symbol table with [3] tags", Output);
            Assert.EndsWith("Done" + Environment.NewLine, Output);
            // Assert.Single needs exactly one matching file; the wildcard covers whatever follows
            // "Line - " in its name.
            string[] Rows = File.ReadAllLines(Assert.Single(Directory.GetFiles(Path.Combine(Folder, "Results"), "Line - *.csv")));
            // The addresses trace the layout. Alarms[1] starts at DB35.DBX2.0, each element takes
            // the next bit, and Alarms[9] wraps from bit 7 of byte 2 to DBX3.0. INT counters sit
            // two bytes apart (DBW4, 6, 8), and REAL flows four apart (DBD18, 22, 26).
            Assert.Equal(new[]
            {
                "Name,Unit,Comment1,Comment2,S7Symbol,S7DataType,S7Operand",
                "\"Speed\",,\"Motor speed\",,\"DBS\\LINE01\\Speed\",\"INT\",\"DB35.DBW0\"",
                "\"Alarms\",,\"Alarm bits\",,\"DBS\\LINE01\\Alarms[1]\",\"BOOL\",\"DB35.DBX2.0\"",
                "\"Alarms\",,\"Alarm bits\",,\"DBS\\LINE01\\Alarms[2]\",\"BOOL\",\"DB35.DBX2.1\"",
                "\"Alarms\",,\"Alarm bits\",,\"DBS\\LINE01\\Alarms[3]\",\"BOOL\",\"DB35.DBX2.2\"",
                "\"Alarms\",,\"Alarm bits\",,\"DBS\\LINE01\\Alarms[4]\",\"BOOL\",\"DB35.DBX2.3\"",
                "\"Alarms\",,\"Alarm bits\",,\"DBS\\LINE01\\Alarms[5]\",\"BOOL\",\"DB35.DBX2.4\"",
                "\"Alarms\",,\"Alarm bits\",,\"DBS\\LINE01\\Alarms[6]\",\"BOOL\",\"DB35.DBX2.5\"",
                "\"Alarms\",,\"Alarm bits\",,\"DBS\\LINE01\\Alarms[7]\",\"BOOL\",\"DB35.DBX2.6\"",
                "\"Alarms\",,\"Alarm bits\",,\"DBS\\LINE01\\Alarms[8]\",\"BOOL\",\"DB35.DBX2.7\"",
                "\"Alarms\",,\"Alarm bits\",,\"DBS\\LINE01\\Alarms[9]\",\"BOOL\",\"DB35.DBX3.0\"",
                "\"Counts\",,\"Counters\",,\"DBS\\LINE01\\Counts[0]\",\"INT\",\"DB35.DBW4\"",
                "\"Counts\",,\"Counters\",,\"DBS\\LINE01\\Counts[1]\",\"INT\",\"DB35.DBW6\"",
                "\"Counts\",,\"Counters\",,\"DBS\\LINE01\\Counts[2]\",\"INT\",\"DB35.DBW8\"",
                "\"Flows\",,\"Flow meters\",,\"DBS\\LINE01\\Flows[1]\",\"REAL\",\"DB35.DBD18\"",
                "\"Flows\",,\"Flow meters\",,\"DBS\\LINE01\\Flows[2]\",\"REAL\",\"DB35.DBD22\"",
                "\"Flows\",,\"Flow meters\",,\"DBS\\LINE01\\Flows[3]\",\"REAL\",\"DB35.DBD26\"",
                "\"Level\",,\"Уровень в баке\",,\"DBS\\LINE02\\Level\",\"REAL\",\"DB36.DBD0\"",
                "\"Start\",,\"Start button\",,\"SYMBOL\\\\Start\",\"BOOL\",\"M0.0\"",
                // A DB symbol is left out, but a DB-typed tag whose operand holds ".DB" is kept.
                "\"LINE06\",,\"Line six data\",,\"SYMBOL\\\\LINE06\",\"DB\",\"EPT.DB35\"",
            }, Rows);
            // A file with only a symbol table gives its CSV too.
            Assert.Equal(new[]
            {
                "Name,Unit,Comment1,Comment2,S7Symbol,S7DataType,S7Operand",
                "\"Stop\",,\"Stop button\",,\"SYMBOL\\\\Stop\",\"BOOL\",\"M0.1\"",
            }, File.ReadAllLines(Assert.Single(Directory.GetFiles(Path.Combine(Folder, "Results"), "Symbols - *.csv"))));
        }

        [Fact]
        public void WithNoSourceFolderPrintsDoneAndWritesNothing()
        {
            string Folder = NewFolder();

            // No Source folder exists here, yet the program must still finish normally.
            string Output = Run(Folder);

            Assert.EndsWith("Done" + Environment.NewLine, Output);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Folder, "Results")));
        }

        [Fact]
        public void WithNoResultsFolderPrintsTheErrorAndStopsBeforeDone()
        {
            // Built without NewFolder, so there is no Results folder. The test passes only if the
            // program reports the error itself, because an exception would leave Run without
            // returning output.
            string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(Folder, "Source"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Source", "Symbols.adr"), Path.Combine(Folder, "Source", "Symbols.adr"));

            string Output = Run(Folder);

            Assert.Contains("Symbols - ", Output);
            // Done must be missing, showing that the program stopped at the failure.
            Assert.DoesNotContain("Done", Output);
        }
    }
}
