/*
 * Parses an Intel HEX text file into FileLine objects, keeping only records whose type is not 01
 * to 05, each with its 4-digit address. The base class then groups the lines into segments and
 * computes a CRC-16 that is stored with its two bytes swapped. ParseFile returns false for a
 * relative path or for any exception while reading or parsing, and true otherwise.
 */
using priveRia.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace priveRia.File_Operation
{
    public class DriverFile : AbstractFile
    {
        public DriverFile(string filename)
        {
            Filename = filename;
            Segments = new List<FileSegment>();
        }

        public override bool ParseFile()
        {
            // Resetting state first means a second ParseFile call keeps nothing from a previous
            // run.
            AllDataLength = 0;
            Lines = new List<FileLine>();
            Segments = new List<FileSegment>();
            if (!Path.IsPathRooted(Filename))
            {
                return false;
            }

            try
            {
                using var sr = new StreamReader(Filename);
                var data = "";
                while ((data = sr.ReadLine()) != null)
                {
                    // End-of-file, extended segment and linear address and start segment and
                    // linear address records are skipped, so only the 4-digit record address is used.
                    if (!data.Substring(7, 2).Equals("01")
                        && !data.Substring(7, 2).Equals("02")
                        && !data.Substring(7, 2).Equals("03")
                        && !data.Substring(7, 2).Equals("04")
                        && !data.Substring(7, 2).Equals("05"))
                    {
                        // The byte count comes from the line length, minus the colon, count,
                        // address, type and checksum fields (1+2+4+2+2 characters), halved. For
                        // example, a 43-character line gives (43-11)/2 = 16 bytes and 32 data
                        // characters.
                        var s = new FileLine((data.Length - 1 - 2 - 4 - 2 - 2) / 2)
                        {
                            Address = data.Substring(3, 4),
                            RecordType = Convert.ToByte(data.Substring(7, 2), 16),
                            Data = data.Substring(9, data.Length - 11),
                            Checksum = Convert.ToByte(data.Substring(data.Length - 2, 2), 16)
                        };
                        AllDataLength += s.Size;
                        Lines.Add(s);
                    }
                }
                SplitIntoSegments(PACKAGE_SIZE);
                var hexCheckSum = Convert.ToString(CalculateChecksumCrc16(), 16).PadLeft(4, '0');
                // The CRC is written as lowercase hex padded to four digits, then its halves are
                // swapped, so 0x1A2B becomes "1a2b" and then Checksum "2b1a".
                Checksum = hexCheckSum.Substring(2) + hexCheckSum.Substring(0, 2);

                sr.Close();
            }
            catch (Exception)
            {
                // Any line shorter than nine characters throws at the record-type check, so the
                // whole parse returns false.
                return false;
            }

            return true;
        }
    }

}
