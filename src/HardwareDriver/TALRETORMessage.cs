namespace priveRia.HardwareDriver
{
    /// <summary>
    /// A single CAN frame shared by both drivers. data is normally 8 bytes long, and dlc gives how
    /// many of them are meaningful.
    /// </summary>
    public class TALRETORMessage
    {
        public uint id;                      /* 29bit identifier */
        public ushort dlc;                     /* Data length    */
        public byte[] data;
        public TALRETORMessageType type;                 /* Message Type - Extended, Standard, RTR etc...Not applicable to MCP2515*/
        public string Comment;
        public ulong timestamp;             /* 64-bit time-stamp field */
        public string frameType;
        public int channel;
        public string tempData; // string version, without 0x
        public string binaryData; // binary version, without 0x
        public string binaryID;
        private string hexStringData;
        public string HexStringData
        {
            get { return hexStringData; }
            set
            {
                hexStringData = value;
                OnHexStringDataChanged(value);
            }
        }
        private void OnHexStringDataChanged(string stringData)
        {
            if (stringData != null)
            {
                // Pads to 16 hex digits so that substrings for up to 8 bytes exist even for short
                // input.
                stringData = stringData.PadRight(16, '0');                             /* and set it to '0' i.e. if we send short messages else our filterfunction jokes about bad messages*/

                // Loops over dlc, so dlc must not exceed data.Length or 8.
                for (int i = 0; i < dlc; i++)
                {
                    data[i] = System.Convert.ToByte(stringData.Substring(i * 2, 2), 16);    /* convert it from hex-string to 'uchar'                                */
                }

                var binaryBuilder = new System.Text.StringBuilder(64);
                for (int i = 0; i < dlc; i++)
                {        /* convert it from 'uchar' to binary-string                             */
                    binaryBuilder.Append(System.Convert.ToString(data[i], 2).PadLeft(8, '0'));
                }


                binaryData = binaryBuilder.ToString();
            }
        }

        public TALRETORMessage()
        {
            this.id = 00;                      /* initilise */
            this.dlc = 8;                     /* all normal */
            this.data = new byte[8];                   /* nothing out of the ordinary */
            this.timestamp = 0;
            this.type = TALRETORMessageType.TALRETOR_MESSAGE_STANDARD;
            frameType = "";
            tempData = "";
            binaryData = "";
            Comment = "";
            binaryID = "";
            channel = 0;
        }

        /// <summary>
        /// Compares DLC, ID and the first data[0] + 1 bytes, where data[0] holds a payload length,
        /// at most the whole data array.
        /// </summary>
        public bool EqualsFlash(object obj)
        {
            TALRETORMessage otherTalreTorMessage = obj as TALRETORMessage;


            // Timestamp cannot be used because it will take a lot of time
            if (otherTalreTorMessage.dlc != this.dlc)
                return false;
            if (otherTalreTorMessage.id != this.id)
                return false;
            //For flash app, first data is length of message
            for (int i = 0; i < System.Math.Min(otherTalreTorMessage.data[0] + 1, otherTalreTorMessage.data.Length); i++)
            {
                if (otherTalreTorMessage.data[i] != this.data[i])
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Two messages are equal when their ID, DLC and first dlc data bytes match. Timestamp,
        /// channel and type are ignored. GetHashCode uses ID and DLC, so equal messages hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            TALRETORMessage otherTalreTorMessage = obj as TALRETORMessage;
            if (otherTalreTorMessage == null)
                return false;

            // Timestamp cannot be used because it will take a lot of time
            if (otherTalreTorMessage.dlc != this.dlc)
                return false;
            if (otherTalreTorMessage.id != this.id)
                return false;
            for (int i = 0; i < otherTalreTorMessage.dlc; i++)
            {
                if (otherTalreTorMessage.data[i] != this.data[i])
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Compares data indices from startIndex up to dataLengthToCheck, exclusive. The end is an
        /// index, not a count.
        /// </summary>
        public bool Equals(object obj, byte startIndex, byte dataLengthToCheck)
        {
            TALRETORMessage otherTalreTorMessage = obj as TALRETORMessage;


            // Timestamp cannot be used because it will take a lot of time
            if (otherTalreTorMessage.dlc != this.dlc)
                return false;
            if (otherTalreTorMessage.id != this.id)
                return false;
            for (int i = startIndex; i < dataLengthToCheck; i++)
            {
                if (otherTalreTorMessage.data[i] != this.data[i])
                    return false;
            }
            return true;
        }
        public override int GetHashCode()
        {
            return System.HashCode.Combine(id, dlc);
        }

        /// <summary>
        /// Returns the data as hex, for example "0A1B…". It also refreshes hexStringData and
        /// binaryData without the HexStringData setter, so data is not parsed again.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder dataStr = new System.Text.StringBuilder(data.Length * 2);
            foreach (byte bt in data)
            {
                dataStr.AppendFormat("{0:X2}", bt);
            }
            hexStringData = dataStr.ToString();

            // Int64 holds at most 16 hex digits, so this only works for 8 data bytes or fewer.
            // Padding to 4 bits per digit keeps leading zeros.
            binaryData = (System.Convert.ToString(System.Convert.ToInt64(hexStringData, 16), 2)).PadLeft(hexStringData.Length * 4, '0');
            return hexStringData;
        }
    }

}
