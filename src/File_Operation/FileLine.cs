/*
 * Holds one parsed record of a hex or S-record file: its type, its address and data as hex text,
 * its byte count and its checksum. The single-argument constructor casts the count to byte, so 256
 * wraps to 0.
 */
using System;

namespace priveRia.File_Operation
{
    public class FileLine
    {
        public byte RecordType { get; set; }
        public String Address { get; set; }
        public byte Size { get; set; }
        public string Data { get; set; }
        public byte Checksum { get; set; }

        public FileLine(int size)
        {
            Size = (byte)size;
        }

        public FileLine(byte size, string address, byte recordType, string data,
                        byte checksum)
        {
            Size = size;
            Address = address;
            RecordType = recordType;
            Data = data;
            Checksum = checksum;
        }
    }

}
