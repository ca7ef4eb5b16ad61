/*
 * Base for firmware images that a subclass parses into FileLine records kept as hex text. The
 * records are grouped into address-contiguous FileSegment blocks and cut into hex packages for
 * transfer. A subclass's ParseFile fills Lines and must have assigned Segments before calling
 * SplitIntoSegments; it then calls a checksum helper. Each checksum helper concatenates the
 * segment data in order and converts it to bytes. GetMessageCountOfFile derives a message count
 * from the same segments and packages.
 */
using NullFX.CRC;
using priveRia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace priveRia.File_Operation
{
    public abstract class AbstractFile
    {
        #region Variables

        /// <summary>
        /// With 1026, each package holds 1026*2-4 = 2048 hex characters, that is 1024 data bytes.
        /// </summary>
        protected const int PACKAGE_SIZE = 1026;

        #endregion

        #region Properties

        public string Filename { get; set; } = "";
        public List<FileLine> Lines { get; set; } = new List<FileLine>();
        public int AllDataLength { get; set; }
        /// <summary>
        /// Not initialized here, so subclass constructors and ParseFile must assign a list before
        /// SplitIntoSegments adds to it.
        /// </summary>
        public List<FileSegment> Segments { get; set; }
        public string Checksum { get; set; } = "";
        public string KeyString { get; set; } = "";

        #endregion

        #region Constructors

        protected AbstractFile()
        {
        }

        #endregion

        #region Public Methods

        public abstract bool ParseFile();

        /// <summary>
        /// Two lines are contiguous when the next address minus this one equals this line's byte
        /// count, with two hex characters per byte. For example, a line at 0x0100 with 32 hex
        /// characters (16 bytes) continues into one at 0x0110. A gap closes the current segment
        /// with line i and starts a new one. Both branches add the final line on the last
        /// iteration. With fewer than two lines the loop never runs and no segment is produced.
        /// </summary>
        public virtual void SplitIntoSegments(int packageSize)
        {
            var segmentTemp = new FileSegment();
            for (var i = 0; i < Lines.Count - 1; i++)
            {
                if (Convert.ToInt32(Lines[i + 1].Address, 16) - Convert.ToInt32(Lines[i].Address, 16) == Lines[i].Data.Length / 2)
                {
                    segmentTemp.Lines.Add(Lines[i]);
                    if (i == Lines.Count - 2)
                    {
                        FillSegment(segmentTemp, i + 1, packageSize);
                    }
                }
                else
                {
                    FillSegment(segmentTemp, i, packageSize);
                    segmentTemp = new FileSegment();
                    if (i == Lines.Count - 2)
                    {
                        FillSegment(segmentTemp, i + 1, packageSize);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the closing line, then builds Data and DataLength from every line in the
        /// segment, so each segment object must pass through here exactly once.
        /// </summary>
        private void FillSegment(FileSegment segment, int index, int packageSize)
        {
            segment.Lines.Add(Lines[index]);
            segment.StartAddress = segment.Lines[0].Address;
            foreach (var lineTemp in segment.Lines)
            {
                segment.Data.Append(lineTemp.Data);
                segment.DataLength += lineTemp.Size;
            }

            // Packages are cut from this segment's text alone, so a new segment always starts a
            // new package.
            segment.Packages = priveRiaUtils.SplitStringIntoChunks(segment.Data.ToString(), packageSize * 2 - 4);

            Segments.Add(segment);
        }

        /// <summary>
        /// Per segment this counts 2, plus 1 + (bytes-4)/7 + 1 for each package using integer
        /// division, plus 1; the file adds 1 more. For example, one segment with one 2048-character
        /// package gives 2 + (1 + 1020/7 + 1 = 147) + 1 + 1 = 151.
        /// </summary>
        public virtual int GetMessageCountOfFile()
        {
            var messageCount = 0;
            foreach (var segment in Segments)
            {
                messageCount += 2;
                foreach (var package in segment.Packages)
                {
                    messageCount += 1 + (package.Length / 2 - 4) / 7 + 1;
                }
                messageCount += 1;
            }
            messageCount += 1;
            return messageCount;
        }

        /// <summary>
        /// Computes a CRC-32 over all segment bytes in order and returns the hash bytes as
        /// uppercase hex, two digits each.
        /// </summary>
        protected string CalculateCrc()
        {
            var segmentData = new StringBuilder();
            foreach (var segment in Segments)
            {
                segmentData.Append(segment.Data);
            }
            var segmentBytes = StringToByteArray(segmentData.ToString());
            var crc = new Crc32();
            var hash = "";
            foreach (var b in crc.ComputeHash(segmentBytes))
            {
                hash += b.ToString("x2").ToUpper();
            }

            return hash;
        }

        /// <summary>
        /// Uses the DNP CRC-16 variant from NullFX.CRC over the same concatenated bytes and also
        /// writes the value to the console.
        /// </summary>
        protected uint CalculateChecksumCrc16()
        {
            var segmentData = new StringBuilder();
            foreach (var segment in Segments)
            {
                segmentData.Append(segment.Data);
            }

            var segmentBytes = StringToByteArray(segmentData.ToString());
            uint deviceCrc = Crc16.ComputeChecksum(Crc16Algorithm.Dnp, segmentBytes);
            Console.WriteLine("Segment of bytes CRC: {0:X8}", deviceCrc);
            return deviceCrc;
        }

        /// <summary>
        /// Runs a 16-bit shift register over the characters of the hex text, feeding 1 for each '1'
        /// character and 0 for every other character. The register is then reversed into chkCode,
        /// and each bit is inverted into a binary string.
        /// </summary>
        protected int GetCrc16()
        {
            var segmentData = new StringBuilder();
            foreach (var segment in Segments)
            {
                segmentData.Append(segment.Data);
            }
            var b = BitConverter.ToString(StringToByteArray(segmentData.ToString())).Replace("-", "");
            var chkCode = new bool[17];
            var genPoly = new bool[16];
            var mem = false;
            var result = string.Empty;

            for (var i = 0; i < 16; i++)
            {
                genPoly[i] = false;
            }

            // For each input bit, mem is XORed back into positions 0, 2, 5, 6, 8, 10, 11, 12 and
            // 13 while the other positions only shift up.
            for (var i = 0; i < b.Length; i++)
            {
                mem = (b[i] == '1') ^ genPoly[15];
                genPoly[15] = genPoly[14];
                genPoly[14] = genPoly[13];
                genPoly[13] = genPoly[12] ^ mem;
                genPoly[12] = genPoly[11] ^ mem;
                genPoly[11] = genPoly[10] ^ mem;
                genPoly[10] = genPoly[9] ^ mem;
                genPoly[9] = genPoly[8];
                genPoly[8] = genPoly[7] ^ mem;
                genPoly[7] = genPoly[6];
                genPoly[6] = genPoly[5] ^ mem;
                genPoly[5] = genPoly[4] ^ mem;
                genPoly[4] = genPoly[3];
                genPoly[3] = genPoly[2];
                genPoly[2] = genPoly[1] ^ mem;
                genPoly[1] = genPoly[0];
                genPoly[0] = mem;
            }

            for (var i = 0; i < 16; i++)
            {
                chkCode[15 - i] = genPoly[i];
            }

            chkCode[16] = false;

            // Each bit is inverted as it is written, so empty data, which leaves the register all
            // false, yields 0xFFFF = 65535.
            for (var i = 0; i < 16; i++)
            {
                if (chkCode[i])
                {
                    result += "0";
                }
                else
                {
                    result += "1";
                }
            }

            return Convert.ToInt32(result, 2);
        }

        /// <summary>
        /// Reads character pairs as hex bytes. An odd-length string throws from Substring at its
        /// last character, and a non-hex pair throws FormatException.
        /// </summary>
        private byte[] StringToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }

        #endregion
    }

}
