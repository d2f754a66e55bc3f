/*
 * Runs the built Security.dll in a child `dotnet` process against .bin files that `Bin` builds in
 * memory and `WriteBin` puts in a temporary folder. Each test then compares the extracted `.txt`
 * or the repacked `2` file byte for byte. One run on a path extracts; a run while the `.txt`
 * exists repacks. So repack tests run once, may edit the text, then run again. xUnit makes a new
 * instance for each test, so each test gets its own folder, which `Dispose` deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DeadIslandBIN.Tests
{
    /// <summary>
    /// Runs Security.dll as a user does, on .bin files written into a folder of the test's own.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Tests append the bin and txt line counts to this text, as in "3 - 4".
        /// </summary>
        const string CountWarning = "BIN Linenumber and TXT linenumber dont match(bin-txt): ";

        /// <summary>
        /// One plain value, one whose CRLF must be escaped on extract, and one whose single
        /// backslash must stay single.
        /// </summary>
        static readonly (string Key, string Value)[] Entries =
        {
            ("HELLO", "Hello"),
            ("TWO", "Line1\r\nLine2"),
            ("PATH", "a\\b"),
        };

        // What extracting Entries writes: BOM, then a key=value line each, CR and LF escaped.
        static readonly byte[] EntriesText = new byte[] { 0xFF, 0xFE }
            .Concat(Encoding.Unicode.GetBytes("HELLO=Hello\r\nTWO=Line1\\r\\nLine2\r\nPATH=a\\b\r\n"))
            .ToArray();

        readonly string dir = Directory.CreateTempSubdirectory("security-tests-").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        // Header 1, then the entry count, then each key (a byte a character) and value (UTF-16 LE),
        // each after its 16-bit length.
        static byte[] Bin((string Key, string Value)[] entries, bool bigEndian = false)
        {
            var bin = new MemoryStream();
            var writer = new BinaryWriter(bin);
            // The header is written as a 32-bit little-endian 1.
            writer.Write(1);
            // Only the count is reversed for the big-endian case; the header and the 16-bit
            // lengths stay little-endian.
            byte[] count = BitConverter.GetBytes(entries.Length);
            if (bigEndian)
            {
                Array.Reverse(count);
            }
            writer.Write(count);
            foreach (var (key, value) in entries)
            {
                // Lengths count characters, not bytes: "Hello" writes 5, then 10 bytes of UTF-16.
                writer.Write((short)key.Length);
                writer.Write(Encoding.ASCII.GetBytes(key));
                writer.Write((short)value.Length);
                writer.Write(Encoding.Unicode.GetBytes(value));
            }
            return bin.ToArray();
        }

        string WriteBin(byte[] content)
        {
            // The name is fixed, so extraction writes `lang.bin.txt` and repacking writes
            // `lang.bin2`.
            string path = Path.Combine(dir, "lang.bin");
            File.WriteAllBytes(path, content);
            return path;
        }

        static string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Security.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // Closing input gives the program end of input if it reads the console.
            using var process = Process.Start(start)!;
            process.StandardInput.Close();
            // Reading starts before the wait, so a full output pipe cannot stall the child while
            // the test waits.
            var output = process.StandardOutput.ReadToEndAsync();
            // A program that runs past 30 seconds is killed and the test fails.
            if (!process.WaitForExit(30_000))
            {
                process.Kill();
                Assert.Fail("The program did not end.");
            }
            return output.Result;
        }

        [Fact]
        public void UsagePrintsInstructionsAndUsageWithoutArgument()
        {
            string output = Run();

            Assert.Contains("Instruction:", output);
            Assert.Contains("No argument.", output);
            Assert.Contains("Usage: ", output);
            Assert.Contains("If the unpacked txt file exists, then repack", output);
        }

        [Fact]
        public void ExtractWritesUtf16TextWithEscapedLineBreaks()
        {
            string bin = WriteBin(Bin(Entries));

            Assert.Contains("Done", Run(bin));

            Assert.Equal(EntriesText, File.ReadAllBytes(bin + ".txt"));
        }

        [Fact]
        public void RepackWritesEditedTextAndWarnsOfTheNewCount()
        {
            string bin = WriteBin(Bin(Entries));
            Run(bin);
            // Saved by an editor with LF line ends, and with no line end after the new last line.
            string text = File.ReadAllText(bin + ".txt", Encoding.Unicode)
                .Replace("HELLO=Hello", "HELLO=Hallo\\nWelt").Replace("\r\n", "\n") + "NEW=Neu\\nC:\\";
            File.WriteAllText(bin + ".txt", text, Encoding.Unicode);

            string output = Run(bin);

            // The bin holds 3 entries and the edited text 4 lines.
            Assert.Contains(CountWarning + "3 - 4", output);
            Assert.Contains("Done", output);
            (string, string)[] edited =
            {
                ("HELLO", "Hallo\nWelt"),
                ("TWO", "Line1\r\nLine2"),
                ("PATH", "a\\b"),
                ("NEW", "Neu\nC:\\"),
            };
            // An escaped \n becomes a lone LF, a trailing backslash stays literal, and the
            // untouched CRLF and backslash come back unchanged.
            Assert.Equal(Bin(edited), File.ReadAllBytes(bin + "2"));
        }

        [Fact]
        public void ExtractReadsABigEndianCountAsTheSameText()
        {
            string bin = WriteBin(Bin(Entries, bigEndian: true));

            Run(bin);

            Assert.Equal(EntriesText, File.ReadAllBytes(bin + ".txt"));
        }

        [Fact]
        public void RepackOfUntouchedTextGivesBackTheOriginalBytes()
        {
            // The low byte of 上 (U+4E0A) and Њ (U+040A) is that of LF, of Ŝ (U+015C) that of a
            // backslash, and of Ů (U+016E) that of n.
            byte[] original = Bin(Entries.Append(("UP", "上")).Append(("SR", "Њ"))
                .Append(("EO", "Ŝnuro")).Append(("DIR", "C:\\Ůl")).ToArray());
            string bin = WriteBin(original);
            Run(bin);

            string output = Run(bin);

            Assert.DoesNotContain(CountWarning, output);
            // These characters share low bytes with LF, backslash or n, so byte equality shows the
            // unescaping did not split or alter them.
            Assert.Equal(original, File.ReadAllBytes(bin + "2"));
        }

        [Fact]
        public void RepackRefusesTextThatIsNotUtf16LittleEndian()
        {
            string bin = WriteBin(Bin(Entries));
            // UTF-8 with no UTF-16 byte order mark is written here.
            File.WriteAllText(bin + ".txt", "HELLO=Hello\r\nTWO=Two\r\nPATH=a\\b\r\n", Encoding.UTF8);

            string output = Run(bin);

            Assert.Contains("The txt file not use Unicode format. Repack canceled!", output);
            // `FileInfo.Length` throws on a missing file, so the output file must exist but stay
            // empty.
            Assert.Equal(0, new FileInfo(bin + "2").Length);
        }

        [Fact]
        public void RepackReportsAMissingBinWithTheUsage()
        {
            // Only the `.txt` is written, so the run takes the repack path and finds no bin.
            string bin = Path.Combine(dir, "gone.bin");
            File.WriteAllText(bin + ".txt", "A=a\r\n", Encoding.Unicode);

            string output = Run(bin);

            Assert.Contains("Error:", output);
            Assert.Contains("gone.bin", output);
            Assert.Contains("Usage: ", output);
            Assert.DoesNotContain("Done", output);
        }
    }
}
