// Stand-in for the NullFX.CRC package, which no registry here serves: the CRC-32 that AbstractFile
// uses, handed on to System.IO.Hashing.
namespace NullFX.CRC
{
    public class Crc32
    {
        public byte[] ComputeHash(byte[] bytes)
        {
            return System.IO.Hashing.Crc32.Hash(bytes);
        }
    }
}
