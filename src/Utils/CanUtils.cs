using priveRia.HardwareDriver;
using System;

namespace priveRia.Utils
{
    /// <summary>
    /// Conversions between hex text and CAN frame data.
    /// </summary>
    public static class CanUtils
    {
        /// <summary>
        /// "0A1B" gives { 0x0A, 0x1B }.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            return Convert.FromHexString(hex);
        }

        /// <summary>
        /// Plain upper-case hex without separators: { 0x0A, 0x1B } gives "0A1B".
        /// </summary>
        public static string ByteArrayToString(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// An 8-byte frame with the given id. Setting HexStringData fills data and binaryData, and
        /// short hex text is padded with zeros.
        /// </summary>
        public static TALRETORMessage CreateTalreTorMessage(uint id, string hex)
        {
            TALRETORMessage message = new TALRETORMessage();
            message.id = id;
            message.dlc = 8;
            message.HexStringData = hex;
            return message;
        }
    }
}
