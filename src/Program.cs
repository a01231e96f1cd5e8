/*
 * Converts each *.adr file in the Source folder under the current directory into a CSV file in the
 * Results folder, named after the source file plus a timestamp. Main opens one writer per file in
 * the shared RootT and passes it to ParseAdrFile. ParseAdrFile reads all lines, finds the
 * tab-separated "FP" headers of the DBS and SYMBOL sections with FindSection, and reads the
 * declared number of entry lines after each header. ExtractTagInfo turns each tag line into one
 * CSV row, or into one row per element for arrays. Columns are separated by the current culture's
 * list separator.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace VellaVel
{
    class Program
    {
        /// <summary>
        /// Holds the open CSV writer and the lines of the file being parsed; it is passed by ref so
        /// every helper writes through the same writer.
        /// </summary>
        private struct RootT
        {
            public StreamWriter CsvFile;
            public string[] AdrFileLines;
        }

        static void Main(string[] args)
        {
            // default leaves CsvFile null, so for the first file the finally block skips Dispose
            // if the writer cannot be created.
            RootT Root = default(RootT);

            // Настройки
            string SourcePath = Path.Combine(Environment.CurrentDirectory, "Source") + Path.DirectorySeparatorChar;
            // The Results folder is not created here; if it is missing, creating the writer throws
            // DirectoryNotFoundException, which derives from IOException and ends the run.
            string ResultsPath = Path.Combine(Environment.CurrentDirectory, "Results") + Path.DirectorySeparatorChar;
            // Read once, so every CSV from one run carries the same yyyyMMdd_HHmmss suffix.
            DateTimeOffset CurrentDateTime = DateTimeOffset.Now;

            // Поиск файлов
            Console.WriteLine("Find Files:");
            // With no Source folder nothing is processed and only "Done" is printed.
            if(Directory.Exists(SourcePath))
            {
                Console.WriteLine("FindPath = " + SourcePath);
                string[] Files = Directory.GetFiles(SourcePath, "*.adr");
                foreach(var File in Files)
                {
                    string CsvFileName = string.Format("{0}{1} - {2}.csv",
                        ResultsPath,
                        Path.GetFileNameWithoutExtension(File),
                        CurrentDateTime.ToString("yyyyMMdd_HHmmss")
                    );

                    try
                    {
                        Root.CsvFile = new StreamWriter(CsvFileName, false, Encoding.UTF8);
                        ParseAdrFile(File, ref Root);
                    }
                    catch(IOException Exception)
                    {
                        Console.WriteLine(Exception.Message);
                        // An IOException on any file ends the whole run, and files not yet reached
                        // get no CSV. Other exceptions, such as a FormatException from a malformed
                        // count, are not caught here and leave Main, though the finally still
                        // disposes the writer.
                        return;
                    }
                    finally
                    {
                        if(Root.CsvFile != null) Root.CsvFile.Dispose();
                    }
                }
            }

            Console.WriteLine("Done");
            // Waits for Enter so the console window stays open.
            Console.ReadLine();
        }

        /// <summary>
        /// Writes the header row, then walks the DBS section. Its header holds the DB count, and
        /// each DB line holds the name in field 1 and its tag count in field 3, with that many tag
        /// lines directly after it. LineNumber is advanced before every read, so it always points
        /// at the last consumed line. A count larger than the remaining lines throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static void ParseAdrFile(string AdrFileName, ref RootT Root)
        {
            Console.WriteLine("Extract data from: " + AdrFileName);

            string[] Head =
            {
                "Name",
                "Unit",
                "Comment1",
                "Comment2",
                "S7Symbol",
                "S7DataType",
                "S7Operand"
            };
            // Header cells are unquoted, while ExtractTagInfo quotes each data cell.
            Root.CsvFile.WriteLine(string.Join(CultureInfo.CurrentCulture.TextInfo.ListSeparator, Head));

            int LineNumber = 0;
            int DBNumberRead = 0;
            int TagNumberRead = 0;
            int DataTagNumberRead = 0;
            int Index = 0;
            Root.AdrFileLines = File.ReadAllLines(AdrFileName);

            LineNumber = FindSection(Root.AdrFileLines, "DBS", 0);
            if(LineNumber >= 0)
            {
                DBNumberRead = GetDataNumberFromSectionName(Root.AdrFileLines[LineNumber]);
                for(Index = 0; Index < DBNumberRead; Index++)
                {
                    LineNumber++;
                    // The DB name becomes the middle segment of each tag's S7Symbol path.
                    string DataDBName = Root.AdrFileLines[LineNumber].Split('\t')[1];
                    DataTagNumberRead = Convert.ToInt32(Root.AdrFileLines[LineNumber].Split('\t')[3]);
                    Console.WriteLine(string.Format("DB: \"{0}\" with {1} tags", DataDBName, DataTagNumberRead));

                    for(int i = 0; i < DataTagNumberRead; i++)
                    {
                        LineNumber++;
                        // Extract Tag information
                        ExtractTagInfo(Root.AdrFileLines[LineNumber], "DBS", DataDBName, ref Root);
                    }  // for DataTagNumberRead
                }  // for DBNumberRead
            }

            // The search continues from the last line read in the DB section, so a SYMBOL section
            // is only found after it; with no DB section it starts at line 0.
            LineNumber = FindSection(Root.AdrFileLines, "SYMBOL", Math.Max(LineNumber, 0));
            if(LineNumber >= 0)
            {
                TagNumberRead = GetDataNumberFromSectionName(Root.AdrFileLines[LineNumber]);
                Console.WriteLine(string.Format("Symbol table with [{0}] tags", TagNumberRead));
                for(Index = 0; Index < TagNumberRead; Index++)
                {
                    LineNumber++;
                    // Extract Tag information
                    ExtractTagInfo(Root.AdrFileLines[LineNumber], "SYMBOL", "", ref Root);
                }  // for TagNumberRead
            }

        }  // ParseAdrFile

        /// <summary>
        /// Returns the index of the first line at or after Offset that starts with "FP", a tab, the
        /// section name and another tab, or -1 if there is none. Start is placed into the pattern
        /// unescaped, and "DBS" and "SYMBOL" contain no regex metacharacters.
        /// </summary>
        internal static int FindSection(string[] Source, string Start, int Offset)
        {
            for(int i = Offset; i < Source.Length; i++)
            {
                if(Regex.IsMatch(Source[i], string.Format("^FP\t{0}\t", Start)))
                {
                    return i;
                }
            }

            return -1;  // Not found
        }  // FindSection

        /// <summary>
        /// Reads tab field 2 of a section header, so "FP\tDBS\t3" gives 3. A missing field throws
        /// IndexOutOfRangeException, and non-numeric text throws FormatException.
        /// </summary>
        internal static int GetDataNumberFromSectionName(string Source)
        {
            return Convert.ToInt32(Source.Split('\t')[2]);
        }  // GetDataNumberFromSectionName

        /// <summary>
        /// Tag lines are tab-separated, with the name in field 0, the operand in 1, the type in 2
        /// and the comment in 3.
        /// </summary>
        private static void ExtractTagInfo(string Source, string Prefix, string DBName, ref RootT Root)
        {
            string[] TagItem = Source.Split('\t');
            string TagType = TagItem[2];
            string TagOperand = TagItem[1];
            // Reserved types are dropped. DB-typed entries are kept only if the operand contains
            // any character followed by "DB", since "." in the pattern matches any character.
            if(IsReservedType(TagType) ||                            // Small optimization
              (TagType == "DB" && !Regex.IsMatch(TagOperand, ".DB")))  // LINE06 EPT.DB35
            {
                return;
            }

            string TagName = TagItem[0].Trim(' ');
            string TagComment = TagItem[3].Trim(' ');
            // This builds Name, an empty Unit, Comment1, an empty Comment2 and the opening of the
            // S7Symbol column as "Prefix\DBName\Name". The closing quote and the remaining columns
            // are added by the array or single-item branch.
            string UniData = string.Format("\"{0}\"{4}{4}\"{1}\"{4}{4}\"{2}\\{3}\\{0}",
                TagName,
                TagComment,
                Prefix,
                DBName,
                CultureInfo.CurrentCulture.TextInfo.ListSeparator
            );

            // Extract data from ARRAY
            if(IsArray(TagType))
            {
                // Extract ARRAY parameters
                int ArrayStart = Convert.ToInt32(TagType.Substring(TagType.IndexOf("[") + 1, TagType.LastIndexOf(" ..") - TagType.IndexOf("[") - 1));
                // For "ARRAY [1 .. 3] OF INT", ArrayStart is the text between "[" and " .." (1),
                // ArrayEnd the text between ".. " and "]" (3), and ArrayType everything after "OF
                // " (INT). Both bounds are inclusive.
                int ArrayEnd = Convert.ToInt32(TagType.Substring(TagType.IndexOf(".. ") + 3, TagType.LastIndexOf("]") - TagType.IndexOf(".. ") - 3));
                string ArrayType = TagType.Substring(TagType.IndexOf("OF ") + 3, TagType.Length - TagType.IndexOf("OF ") - 3);
                // Keeps the operand up to and including the size letter after ".DB", so
                // "DB35.DBW20" gives "DB35.DBW" and each element's offset can be appended.
                string ArrayOperand = TagOperand.Substring(0, TagOperand.LastIndexOf(".DB") + 4);
                string MultiData = "";
                // BOOL parameters
                int ArrayStartByte;
                // For BOOL the last two characters, a dot and a one-digit bit, are cut off, so
                // "DB35.DBX10.0" gives byte 10. Other types take the rest as the byte, so
                // "DB35.DBW20" gives 20.
                if(ArrayType == "BOOL")
                {
                    ArrayStartByte = Convert.ToInt32(TagOperand.Substring(TagOperand.IndexOf(".DB") + 4, TagOperand.Length - TagOperand.IndexOf(".DB") - 6));
                }
                else
                {
                    ArrayStartByte = Convert.ToInt32(TagOperand.Substring(TagOperand.IndexOf(".DB") + 4, TagOperand.Length - TagOperand.IndexOf(".DB") - 4));
                }

                // Generate name and data for all elements
                int TypeMultiplication = 0;
                // Writes one row per element, appending "[i]" to the name inside the still-open
                // S7Symbol quote.
                for(int i = ArrayStart; i <= ArrayEnd; i++)
                {
                    MultiData = string.Format("[{0}]\"{3}\"{1}\"{3}\"{2}", i, ArrayType, ArrayOperand, CultureInfo.CurrentCulture.TextInfo.ListSeparator);
                    if(ArrayType == "BOOL")
                    {
                        // Element n, counted from ArrayStart, lies at start byte plus n/8 and bit
                        // n%8. With start byte 10, n=8 gives "11.0".
                        MultiData += string.Format("{0}.{1}\"", ArrayStartByte + (i - ArrayStart) / 8, (i - ArrayStart) % 8);
                    }
                    else
                    {
                        // The element width comes from the size letter: B=1, W=2, D=4, and any
                        // other letter gives 0. For DBW20 the elements land at 20, 22 and 24.
                        TypeMultiplication = Convert.ToByte(ArrayOperand.EndsWith("B")) +
                            (Convert.ToByte(ArrayOperand.EndsWith("W")) * 2) +
                            (Convert.ToByte(ArrayOperand.EndsWith("D")) * 4);
                        MultiData += string.Format("{0}\"", ArrayStartByte + ((i - ArrayStart) * TypeMultiplication));
                    }
                    Root.CsvFile.WriteLine(UniData + MultiData);
                }
            }
            // Single item
            else
            {
                // Closes the S7Symbol quote and adds S7DataType and S7Operand exactly as read.
                UniData += string.Format("\"{2}\"{0}\"{2}\"{1}\"", TagType, TagOperand, CultureInfo.CurrentCulture.TextInfo.ListSeparator);
                Root.CsvFile.WriteLine(UniData);
            }

        }  // ExtractTagInfo

        /// <summary>
        /// Uses exact, case-sensitive comparison, and types matched here produce no row.
        /// </summary>
        internal static bool IsReservedType(string Type)
        {
            string[] ReservedTypes =
            {
                "DATE_AND_TIME",
                "DATE",
                "TIME_OF_DAY",
                "FB",
                "FC",
                "SFB",
                "SFC",
                "UNKNOWN",
                "OB",
                "ANY",
            };

            foreach(string ReservedType in ReservedTypes)
            {
                if(Type == ReservedType) return true;
            }

            return false;
        }  // IsReservedType

        /// <summary>
        /// Leading whitespace is ignored here, while the bound parsing in ExtractTagInfo works on
        /// the untrimmed text through IndexOf.
        /// </summary>
        internal static bool IsArray(string Type)
        {
            return Type.Trim().StartsWith("ARRAY");
        }  // IsArray

    }  // class Program

}  // namespace VellaVel
