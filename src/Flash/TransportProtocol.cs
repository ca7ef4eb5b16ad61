/*
 * Reads header fields from a received TALRETORMessage: the first four bits of binaryData as a
 * MessageType, and the four hex characters after the first two as a RequesType.
 */
using priveRia.HardwareDriver;
using priveRia.Utils;
using System;

namespace priveRia.Flash
{
    public static class TransportProtocol
    {
        #region Public Methods

        public static MessageType GetMessageType(TALRETORMessage message)
        {
            return (MessageType)Convert.ToByte(message.binaryData.Substring(0, 4), 2);
        }

        public static RequesType GetRequestType(TALRETORMessage message)
        {
            // For example, HexStringData starting "02ABCD" gives 0xABCD.
            return (RequesType)Convert.ToUInt32(message.HexStringData.Substring(2, 4), 16);
        }
        #endregion
    }
}
