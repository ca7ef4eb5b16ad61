// Stand-in for the NullFX.CRC package, which no registry here serves: the CRC-16 that AbstractFile
// and the stand-in ECU compute, CRC-16/DNP alone (reflected polynomial 0x3D65, initial value 0,
// final value inverted; the check value of ASCII "123456789" is 0xEA82).
namespace NullFX.CRC
{
    public enum Crc16Algorithm
    {
        Dnp
    }

    public static class Crc16
    {
        private const ushort DNP_POLYNOMIAL_REFLECTED = 0xA6BC;

        public static ushort ComputeChecksum(Crc16Algorithm algorithm, byte[] bytes)
        {
            ushort crc = 0;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ DNP_POLYNOMIAL_REFLECTED) : (ushort)(crc >> 1);
                }
            }
            return (ushort)~crc;
        }
    }
}
