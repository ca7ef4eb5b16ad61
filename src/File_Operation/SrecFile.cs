/*
 * Parses a Motorola S-record text file into FileLine objects, keeping S1, S2 and S3 data records
 * with their 4-, 6- or 8-digit addresses and taking KeyString from the S9 line. After reading, the
 * base class builds segments and a CRC-16 checksum stored with its two bytes swapped. ParseFile
 * returns false for a relative path, for any exception, or when no S9 line was read.
 */
using priveRia.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace priveRia.File_Operation
{
    public class SrecFile : AbstractFile
    {
        public SrecFile(string filename)
        {
            Filename = filename;
            Segments = new List<FileSegment>();
        }

        public override bool ParseFile()
        {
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
                    // Other record types are ignored except S9. A line shorter than two characters
                    // throws and fails the whole parse.
                    if (data.Substring(0, 2) == "S1" || data.Substring(0, 2) == "S2" || data.Substring(0, 2) == "S3")
                    {
                        var s = new FileLine(0);
                        // The record type is the digit after 'S', so it is always 1, 2 or 3 here.
                        s.RecordType = Convert.ToByte(data.Substring(1, 1), 16);
                        s.Checksum = Convert.ToByte(data.Substring(data.Length - 2, 2), 16);
                        switch (data.Substring(0, 2))
                        {
                            case "S1":
                                // Subtracts the type, count, address and checksum fields (2+2+4+2
                                // characters for S1) and halves the rest. For example, a
                                // 42-character S1 line gives (42-10)/2 = 16 bytes and 32 data
                                // characters.
                                s.Size = (byte)((data.Length - 2 - 2 - 4 - 2) / 2);
                                s.Address = data.Substring(4, 4);
                                s.Data = data.Substring(8, data.Length - 10);
                                break;
                            case "S2":
                                s.Size = (byte)((data.Length - 2 - 2 - 6 - 2) / 2);
                                s.Address = data.Substring(4, 6);
                                s.Data = data.Substring(10, data.Length - 12);
                                break;
                            case "S3":
                                s.Size = (byte)((data.Length - 2 - 2 - 8 - 2) / 2);
                                s.Address = data.Substring(4, 8);
                                s.Data = data.Substring(12, data.Length - 14);
                                break;
                        }
                        AllDataLength += s.Size;
                        Lines.Add(s);
                    }
                    else if (data.Substring(0, 2) == "S9")
                    {
                        // Everything after "S9" is kept, and a later S9 line overwrites an earlier
                        // one.
                        KeyString = data.Substring(2);
                    }
                }

                SplitIntoSegments(PACKAGE_SIZE);
                // "X4" gives four uppercase digits, so 0x1A2B becomes "1A2B" and then Checksum
                // "2B1A".
                var hexCheckSum = CalculateChecksumCrc16().ToString("X4");
                Checksum = hexCheckSum.Substring(2) + hexCheckSum.Substring(0, 2);

                sr.Close();
            }
            catch (Exception)
            {
                return false;
            }
            // Checked after the try, so a file without an S9 line fails even though Lines and
            // Segments were filled.
            if (KeyString.Length == 0)
            {
                return false;
            }
            return true;
        }

    }

}
