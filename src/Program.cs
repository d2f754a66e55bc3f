using System;
using System.IO;
using System.Diagnostics;

namespace DeadIslandBIN
{
    /// <summary>
    /// Description: This tool can extract languages from the Dead Island PC game
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string assemblyName = Process.GetCurrentProcess().ProcessName + ".exe";

            Console.Clear();
            Console.BackgroundColor = ConsoleColor.Black;
            Console.ForegroundColor = ConsoleColor.White;

            Console.WriteLine("Instruction:\n1. Drag the bin file you want to edit on the exe\n2. Txt file will appear, edit everything in it to your liking\n3. Drag the original bin file onto the exe again.\n4. bin2 file will appear, delete the original bin file and rename the bin2 file extension to bin\n");

            if (args.Length < 1)
            {
                Console.WriteLine("\nError:\nNo argument.\n\nUsage: " + assemblyName + " filename.bin");
                Console.WriteLine("\nIf the unpacked txt file exists, then repack\nIf not, then extract");
                Console.WriteLine("\nPress Enter to exit");
                Console.Read();
                return;
            }

            // Which mode runs depends only on whether "<bin>.txt" already exists. Deleting that
            // text file makes the next run extract again and overwrite it.
            if (File.Exists(args[0] + ".txt"))
            {
                Repacker(args[0], assemblyName);
            }
            else
            {
                Extractor(args[0], assemblyName);
            }
        }

        /// <summary>
        /// Extract text from Unicode .bin
        /// 0x0A and 0x0D control characters convert to "\n" and "\r" strings
        /// </summary>
        /// <param name="filename">Bin file name (without the .txt file extension)</param>
        /// <param name="assemblyName">Exe file name</param>
        static void Extractor(string filename, string assemblyName)
        {
            FileStream binFile = File.OpenRead(filename);
            FileStream txtFile = File.OpenWrite(filename + ".txt");

            byte[] lengthBytes = new byte[2];
            byte[] countBytes = new byte[4];
            byte[] endline = new byte[4] { 0x0D, 0x00, 0x0A, 0x00 };

            int bigEndian = 0;

            // Check the bin's number format little-endian or big-endian
            binFile.Read(countBytes, 0, 4);
            // The first 4 bytes are skipped; the second 4 bytes hold the entry count.
            binFile.Read(countBytes, 0, 4);

            // A count whose first two bytes are zero is taken as big-endian. For example, bytes 00
            // 00 01 2C reverse to 300.
            if (countBytes[0] == 0x00 & countBytes[1] == 0x00)
            {
                bigEndian = 1;
            }

            if (bigEndian == 1)
            {
                Array.Reverse(countBytes);
            }

            int Linenr = BitConverter.ToInt32(countBytes, 0);
            // Byte Order Marks for UTF-16
            txtFile.WriteByte(0xFF);
            txtFile.WriteByte(0xFE);

            // Each entry is a key stored as one byte per character, then a value stored as UTF-16
            // code units, each preceded by its own 16-bit length, read little-endian whatever the
            // header order.
            for (int i = 0; i < Linenr; i++)
            {
                binFile.Read(lengthBytes, 0, 2);
                // The key is widened to UTF-16 by adding a zero high byte, so the whole text file
                // stays UTF-16 LE.
                CopyTextASCII2Unicode(binFile, txtFile, BitConverter.ToInt16(lengthBytes, 0));

                txtFile.WriteByte(0x3D);// "="
                txtFile.WriteByte(0x00);

                binFile.Read(lengthBytes, 0, 2);
                // The value length counts 2-byte units, not bytes: a length of 5 reads 10 bytes.
                CopyTextUni(binFile, txtFile, BitConverter.ToInt16(lengthBytes, 0));
                // Every entry ends with CR LF in UTF-16, which the repacker relies on to count
                // entries and to skip between them.
                txtFile.Write(endline, 0, 4);
            }

            binFile.Close();
            txtFile.Flush();
            txtFile.Close();

            Console.WriteLine("Done");
        }

        static void Repacker(string filename, string assemblyName)
        {
            try
            {
                // File.Delete does not throw when the file is missing, so a first repack goes on.
                File.Delete(filename + "2");
            }
            catch (IndexOutOfRangeException)
            {
                return;
            }

            try
            {
                Console.WriteLine("Repacking.......");

                FileStream Original = File.OpenRead(filename);
                FileStream txtFile = File.OpenRead(filename + ".txt");
                FileStream NEWbin = File.OpenWrite(filename + "2");

                byte[] buffer = new byte[2];
                byte[] countBytes = new byte[4];
                int bigEndian = 0;

                int txtLinenr = 0;

                // Get file size
                txtFile.Seek(0, SeekOrigin.End);
                int txtsize = (int)txtFile.Position;
                txtFile.Seek(0, SeekOrigin.Begin);

                // Get the linenr at the beginning of the original bin file
                Original.Read(countBytes, 0, 4);
                Original.Read(countBytes, 0, 4);
                Original.Close();

                // Check the bin's number format little-endian or big-endian
                if (countBytes[0] == 0x00 & countBytes[1] == 0x00)
                {
                    bigEndian = 1;
                }

                if (bigEndian == 1)
                {
                    Array.Reverse(countBytes);
                }

                int Linenr = BitConverter.ToInt32(countBytes, 0);

                // txtLinenr is the translated linenr
                for (int i = 0; i < (txtsize / 2); i++)
                {
                    txtFile.Read(buffer, 0, 2);
                    if (buffer[0] == 0x0A & buffer[1] == 0x00)
                    {
                        txtLinenr++;// Get the number of linenr from translated file
                    }
                }

                // A last line without its line end is counted too.
                if (txtsize > 2 & (buffer[0] != 0x0A | buffer[1] != 0x00))
                {
                    txtLinenr++;
                }

                // Return to the beginning of the stream
                txtFile.Seek(0, SeekOrigin.Begin);

                if (Linenr != txtLinenr)
                {
                    Console.WriteLine("BIN Linenumber and TXT linenumber dont match(bin-txt): " + Linenr + " - " + txtLinenr +
                        "\nThe tool will generate a correct new bin file, game might work incorrectly");
                    Console.WriteLine("\nEnter to continue");
                    Console.Read();
                }

                txtFile.Read(buffer, 0, 2);
                // Only a UTF-16 LE BOM is accepted, because every later read assumes 2-byte
                // little-endian units.
                if (buffer[0] == 0xFF & buffer[1] == 0xFE)
                {
                    // Write 1 and the new linenr
                    NEWbin.Write(BitConverter.GetBytes(0x00000001), 0, 4);
                    NEWbin.Write(BitConverter.GetBytes(txtLinenr), 0, 4);

                    for (int i = 0; i < txtLinenr; i++)
                    {
                        // The key runs to the first "=", so a key holding "=" is split there.
                        // Keys are copied unit by unit, so escapes are not folded in their count.
                        int length = CountMe(txtFile, 0x3D);// "="
                        buffer = BitConverter.GetBytes(length);
                        // Only the low 16 bits of the length are written, so 70000 becomes 4464.
                        NEWbin.Write(buffer, 0, 2);
                        CopyTextUnicode2ASCII(txtFile, NEWbin, length);

                        txtFile.Seek(2, SeekOrigin.Current);// skipping "="

                        // The value runs up to the CR that the extractor wrote before each line
                        // end, or to an LF or the end of the file.
                        length = CountMe(txtFile, 0x0D);
                        buffer = BitConverter.GetBytes(length);
                        NEWbin.Write(buffer, 0, 2);
                        CopyTextUni2(txtFile, NEWbin, length);

                        // Skips the CR and LF units, 2 bytes each, or a lone LF unit.
                        txtFile.Seek(txtFile.ReadByte() == 0x0D ? 3 : 1, SeekOrigin.Current);
                    }
                }
                else
                {
                    Console.WriteLine("The txt file not use Unicode format. Repack canceled!");
                    Console.Read();
                }

                txtFile.Close();
                NEWbin.Flush();
                NEWbin.Close();

            }
            catch (FileNotFoundException Fex)
            {
                Console.WriteLine("\nError:\n" + Fex.Message + "\n\nUsage: " + assemblyName + " filename.bin");
                Console.Read();
                return;
            }
            catch (FileLoadException Lex)
            {
                Console.WriteLine(Lex.Message);
                Console.Read();
                return;
            }
            catch (IndexOutOfRangeException Iex)
            {
                Console.WriteLine(Iex.Message);
                Console.Read();
                return;
            }

            Console.WriteLine("Done");
        }

        // Copy normal ASCII text into Unicode
        static void CopyTextASCII2Unicode(FileStream infile, FileStream outfile, int length)
        {
            byte[] buff = new byte[2];
            for (int i = 0; i < length; i++)
            {
                infile.Read(buff, 0, 1);
                buff[1] = 0x00;
                outfile.Write(buff, 0, 2);
            }
        }

        static void CopyTextUnicode2ASCII(FileStream infile, FileStream outfile, int length)
        {
            byte[] buff = new byte[2];
            for (int i = 0; i < length; i++)
            {
                // Keeps the low byte only, so characters above 0xFF lose their high byte in keys.
                infile.Read(buff, 0, 2);
                outfile.WriteByte(buff[0]);
            }
        }

        // Copy Unicode text
        static void CopyTextUni(FileStream infile, FileStream outfile, int length)
        {
            byte[] buffer = new byte[2];
            // LF and CR inside a value become the two-character escapes \n and \r. This keeps each
            // entry on one text line.
            byte[] n = new byte[] { 0x5C, 0x00, 0x6E, 0x00 };
            byte[] r = new byte[] { 0x5C, 0x00, 0x72, 0x00 };

            for (int i = 0; i < length; i++)
            {
                infile.Read(buffer, 0, 2);

                if (buffer[0] == 0x0A && buffer[1] == 0x00)
                {
                    outfile.Write(n, 0, 4);
                }
                else if (buffer[0] == 0x0D && buffer[1] == 0x00)
                {
                    outfile.Write(r, 0, 4);
                }
                else
                {
                    outfile.Write(buffer, 0, 2);
                }
            }
        }

        static void CopyTextUni2(FileStream infile, FileStream outfile, int length)
        {
            byte[] buff = new byte[2];
            byte[] buff2 = new byte[2];
            for (int i = 0; i < length; i++)
            {
                infile.Read(buff, 0, 2);
                if (buff[0] == 0x5C & buff[1] == 0x00)
                {
                    // A backslash at the end of the file starts no escape.
                    int read = infile.Read(buff2, 0, 2);
                    if (read != 0 & buff2[0] == 0x6E & buff2[1] == 0x00)
                    {
                        outfile.WriteByte(0x0A);
                        outfile.WriteByte(0x00);
                    }
                    else if (read != 0 & buff2[0] == 0x72 & buff2[1] == 0x00)
                    {
                        outfile.WriteByte(0x0D);
                        outfile.WriteByte(0x00);
                    }
                    else
                    {
                        // A backslash that starts no known escape is copied as itself. The seek
                        // returns the following unit, if any, so it is read on the next pass.
                        infile.Seek(-read, SeekOrigin.Current);
                        outfile.Write(buff, 0, 2);
                    }
                }
                else
                {
                    outfile.Write(buff, 0, 2);
                }
            }
        }

        // Number of chars up to the end char
        static int CountMe(FileStream infile, byte end)
        {
            byte[] chars = new byte[2];
            int count = 0;
            int start = (int)infile.Position;

            while (true)
            {
                // The end of the file ends the count as well.
                if (infile.Read(chars, 0, 2) == 0)
                {
                    break;
                }

                // Matches only the low byte plus a zero high byte, so only the exact character
                // ends the count; a value's count also ends at an LF.
                if ((chars[0] == end | (end == 0x0D & chars[0] == 0x0A)) & chars[1] == 0x00)
                {
                    break;
                }

                if (chars[0] == 0x5C & chars[1] == 0x00 & end == 0x0D)
                {
                    // "\n" and "\r" escapes in a value take two units in the text but count as one
                    // character. Any other backslash counts alone.
                    if (infile.Read(chars, 0, 2) != 0 & (chars[1] != 0x00 | (chars[0] != 0x6E & chars[0] != 0x72)))
                    {
                        infile.Seek(-2, SeekOrigin.Current);
                    }
                }
                count++;
            }
            // Rewinds so the copy routine reads the same characters that were just counted.
            infile.Seek(start, SeekOrigin.Begin);
            return count;
        }
    }
}
