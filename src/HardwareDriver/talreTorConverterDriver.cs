/*
 * Drives a serial CAN adapter over a byte protocol. Outgoing frames and channel commands are built
 * as arrays that start with 0x57 and end with 0x13, and incoming packets start with a 0x58 marker
 * followed by a length/kind byte. Raw chunks read on one timer reach a second timer's parser under
 * the raw queue's lock. The parser carries a cut-off packet tail over to the next chunk, checks an
 * XOR checksum on CAN data packets, and turns 16-byte status packets into text-tagged messages.
 * Every parsed message is enqueued in one shared queue, and the receive event, when it has
 * subscribers, gets that queue.
 */
using priveRia;
using priveRia.Utils;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Timers;

namespace priveRia.HardwareDriver
{
    /// <summary>
    /// Binary-protocol driver for a USB-serial CAN adapter. A 5000 µs MicroTimer drains the serial
    /// port into incomingComportMessageQueue, and a 10 ms System.Timers.Timer parses those chunks
    /// into TALRETORMessage objects and raises OnReceiveTalreTorMessage.
    /// </summary>
    public class talreTorConverterDriver
    {


        /// <summary>
        /// Raised on the parser's timer thread while the raw-queue lock is held, so a slow handler
        /// also stalls the reader, which needs the same lock to enqueue.
        /// </summary>
        public event TalreTorMessReceiveHandler OnReceiveTalreTorMessage;
        public delegate void TalreTorMessReceiveHandler(object sender, TalreTorRxEventArgs e);

        /// <summary>
        /// Holds the tail of a packet that was cut off at a chunk's end, from its 0x58 marker
        /// onward. It is prepended to the next non-empty chunk and cleared when a CAN or generic
        /// packet is parsed.
        /// </summary>
        private byte[] remainingQArray;
        /// <summary>
        /// Carries a reference to the driver's live message queue, the same instance on every
        /// event, not a snapshot of the newly parsed message.
        /// </summary>
        public class TalreTorRxEventArgs : EventArgs
        {
            public Queue<TALRETORMessage> TalreTorMessQueue { get; private set; }
            public TalreTorRxEventArgs(Queue<TALRETORMessage> talreTorMessQueue)
            {
                TalreTorMessQueue = talreTorMessQueue;
            }
        }

        /// <summary>
        /// Incremented once for each 16-byte status packet that is parsed.
        /// </summary>
        int errCounter = 0;


        Timer timerReceive;
        private MicroTimer timerReceiveComport;

        readonly SerialPort _serialPort = new SerialPort();
        /// <summary>
        /// Never assigned, so the port gets the default enum values Handshake.None and Parity.None.
        /// </summary>
        readonly Handshake _handshake;
        readonly Parity _parity;
        readonly int _baudRate = 787500;
        readonly int _dataBits = 8;
        readonly StopBits _stopBits = StopBits.One;
        readonly int _readBufferSize = 32000;
        readonly string _portName;
        public int CanBaudRate { get; set; }

        public int Can2BaudRate { get; set; }
        public int Channel { get; set; }
        /// <summary>
        /// Every parsed message is enqueued here and nothing in this class dequeues it, so emptying
        /// it is left to event subscribers.
        /// </summary>
        public Queue<TALRETORMessage> incomingMessageQueue = new Queue<TALRETORMessage>();
        /// <summary>
        /// Raw chunks from ReadComportBuffer. Both producer and consumer touch it only inside a
        /// lock on its SyncRoot.
        /// </summary>
        public Queue<byte[]> incomingComportMessageQueue = new Queue<byte[]>();
        string bufferstr = "";
        int countCAN1 = 0, countCAN2 = 0, totatlReceiveCount = 0;
        public talreTorConverterDriver(string comportName, string canBaudRate, string can2BaudRate, string usbBaudRate)
        {
            _portName = comportName;
            try
            {
                // Turns a rate like "500K" into "500000" before parsing; "1000K" becomes 1000000.
                canBaudRate = canBaudRate.Replace("K", "000");
                this.CanBaudRate = Convert.ToInt32(canBaudRate);
                can2BaudRate = can2BaudRate.Replace("K", "000");
                this.Can2BaudRate = Convert.ToInt32(can2BaudRate);
                // The USB rate replaces the 787500 default only when all three strings parse.
                this._baudRate = Convert.ToInt32(usbBaudRate);
            }
            catch (Exception ex)
            {
                // On any parse failure CanBaudRate falls back to 500000. Rates parsed before the
                // failing one keep their values, and _baudRate keeps its default.
                this.CanBaudRate = 500000;
            }
            // The timers are created and the reader is hooked before the port opens, and the
            // reader's timer is started only afterwards, so no read runs on an unopened port.
            this.InitTimer();
            this.Initialize();
            this.StartTimer();
        }
        /// <summary>
        /// Applies the serial settings and opens the port. If the settings throw, the port is left
        /// closed without any error being reported; a port that does not open throws.
        /// </summary>
        public void Initialize()
        {
            // Settings must be applied before SerialPort.Open, so a failure in Open() skips
            // OpenPort entirely.
            if (this.Open())
            {
                    this.OpenPort();
            }
        }
        private void OpenPort()
        {
            // Throws if the port cannot be opened; the exception reaches the caller, including the
            // constructor.
            _serialPort.Open();
            // Drops bytes left in the driver buffers from before this session, so the parser
            // starts on a packet boundary.
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
            Task.Delay(10);
        }
        /// <summary>
        /// Calling Initialize afterwards reopens the port but does not hook the reader back up or
        /// restart the timers.
        /// </summary>
        public void Uninitalize()
        {
            countCAN2 = countCAN1 = totatlReceiveCount = 0;
            bufferstr = "";
            Task.Delay(10);
            // The port is closed before the timers stop. This is workable because
            // CloseSerialOnExit first removes the reader from the timer.
            CloseSerialOnExit();
            this.StopTimer();
        }


        #region helper_functions
        private void CloseSerialOnExit()
        {
            // Unhooking before Close keeps later timer ticks from reading the closed port.
            timerReceiveComport.MicroTimerElapsed -=
    new MicroTimer.MicroTimerElapsedEventHandler(_serialPort_DataReceived);

            _serialPort.Close();
        }
        /// <summary>
        /// Builds a 10-byte command: header 0x57, length 10, the rate as four big-endian bytes, the
        /// command byte, two zero bytes and 0x13. For example, 500000 is sent as 00 07 A1 20.
        /// </summary>
        public void setChannelState(byte command, int baundRate)
        {
            // All 64 bytes are written, so everything after index 9 goes out as zeros.
            byte[] transmitArray = new byte[64];
            int dataLen = 10;
            transmitArray[0] = 0x57;
            transmitArray[1] = Convert.ToByte(dataLen);
            byte[] baudRateBytes = BitConverter.GetBytes(baundRate);
            // BitConverter follows host byte order; reversing on little-endian hosts makes the
            // rate big-endian on the wire.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(baudRateBytes);
            for (int i = 0; i < baudRateBytes.Length; i++)
            {
                transmitArray[2 + i] = baudRateBytes[i];
            }
            transmitArray[6] = command;
            transmitArray[7] = 0;
            transmitArray[8] = 0;
            transmitArray[9] = 0x13;
            // With the port closed the command is silently not sent.
            if (_serialPort.IsOpen)
                _serialPort.Write(transmitArray, 0, transmitArray.Length);

        }
        private bool Open()
        {
            try
            {

                // Any setter that throws, such as an invalid port name, makes this return false
                // and leaves the port closed.
                _serialPort.BaudRate = _baudRate;
                _serialPort.DataBits = _dataBits;
                _serialPort.Handshake = _handshake;
                _serialPort.Parity = _parity;
                _serialPort.PortName = _portName;
                _serialPort.StopBits = _stopBits;
                _serialPort.ReadBufferSize = _readBufferSize;
            }
            catch
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Despite its name, this runs on each MicroTimer tick, not on a SerialPort DataReceived
        /// event.
        /// </summary>
        private void _serialPort_DataReceived(object sender, EventArgs e)
        {
            try
            {
                ReadComportBuffer();
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so one failed read, for example on a closed port,
                // does not stop later ticks.
                Console.WriteLine("An exception occured in serialport communication ! : " + ex.Message);
            }
        }


        /// <summary>
        /// Moves whatever bytes are waiting into the raw queue as one chunk, cut to the bytes
        /// actually read. A zero-length read still enqueues an empty array.
        /// </summary>
        private void ReadComportBuffer()
        {
            // Reads everything waiting at the moment of the tick; packets may be split across
            // chunks, which the parser reassembles.
            int length = _serialPort.BytesToRead;
            byte[] inBuffer = new byte[length];
            // Read may return fewer bytes than requested, so the buffer is cut to the actual count
            // before it is queued.
            Array.Resize(ref inBuffer, _serialPort.Read(inBuffer, 0, length));
            foreach (byte b in inBuffer)
            {
                // Counts every 0x58 byte read, wherever it falls in a packet, not only packet
                // markers.
                if (b == 0x58)
                {
                    totatlReceiveCount = totatlReceiveCount + 1;
                }
            }

            try
            {
                // This lock is shared with ReadTALRETORMessages, because the producer and consumer
                // run on different timer threads.
                lock (((System.Collections.ICollection)incomingComportMessageQueue).SyncRoot)
                {
                    incomingComportMessageQueue.Enqueue(inBuffer);
                }
            }
            catch (Exception ex)
            {

            }

        }
        /// <summary>
        /// Enabled = true starts the parser timer at once. It only drains the raw queue, which is
        /// empty until the port opens.
        /// </summary>
        private void InitTimer()
        {
            timerReceive = new Timer();
            timerReceive.Elapsed += new ElapsedEventHandler(timerReceiveTick);
            timerReceive.Interval = 10;
            timerReceive.Enabled = true;

            // The port reader is driven by this timer, not by the SerialPort's own DataReceived
            // event.
            timerReceiveComport = new MicroTimer(5000);
            timerReceiveComport.MicroTimerElapsed += new MicroTimer.MicroTimerElapsedEventHandler(_serialPort_DataReceived);


        }
        private void StartTimer()
        {
            timerReceive.Start();
            timerReceiveComport.Start();

        }
        private void StopTimer()
        {
            timerReceive.Stop();
            timerReceiveComport.Stop();
        }


        /// <summary>
        /// For a periodic send, returns the interval as four big-endian bytes; otherwise it returns
        /// four zeros. Callers keep only bytes 2 and 3, the low 16 bits.
        /// </summary>
        private byte[] getTimeInterval(bool isPeriodic, int timeInterval)
        {
            try
            {
                if (isPeriodic)
                {
                    byte[] retByte = BitConverter.GetBytes(timeInterval);
                    if (BitConverter.IsLittleEndian)
                        Array.Reverse(retByte);


                    return retByte;
                }
                else
                {
                    return new byte[4];
                }
            }
            catch (Exception)
            {
                return new byte[2];
            }
        }
        /// <summary>
        /// Enqueues the message and passes the whole shared queue, not just this message, to
        /// subscribers.
        /// </summary>
        private void pushMsg(TALRETORMessage CANMsg)
        {
            incomingMessageQueue.Enqueue(CANMsg);
            if (OnReceiveTalreTorMessage != null)
            {
                TalreTorRxEventArgs args = new TalreTorRxEventArgs(incomingMessageQueue);
                OnReceiveTalreTorMessage(this, args);
            }
        }
        #endregion
        /// <summary>
        /// Layout: [0]=0x57, [1]=dlc+14, [2..5]=ID big-endian, [6]=channel and ID kind,
        /// [7]=periodic index, [8..9]=interval, [10]=dlc, then data, then 0x00 0x00 0x13.
        /// </summary>
        private void SendMessageRoutine(byte[] transmitArray, TALRETORMessage message)
        {
            transmitArray[0] = 0x57;
            // For dlc 8 the length byte is 22.
            transmitArray[1] = Convert.ToByte(message.dlc + 0x0E);//14
            byte[] idBytes = BitConverter.GetBytes(message.id);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(idBytes);
            for (int i = 0; i < idBytes.Length; i++)
            {
                transmitArray[2 + i] = idBytes[i];
            }
            // The channel goes into the high nibble, so channel 1 gives 0x10. Only the low four
            // bits of the channel are kept.
            byte channelByte = (byte)((message.channel << 4) & 0xF0);
            // IDs up to 0x7FF are flagged standard (low bit 0), anything higher extended (low bit
            // 1); ID 0x18FF0001 on channel 1 gives 0x11.
            if (message.id <= 0x7FF)
                transmitArray[6] = (byte)(channelByte | 0x00);
            else
                transmitArray[6] = (byte)(channelByte | 0x01);
            transmitArray[7] = 0;
            // Single sends carry a zero interval; SendPeriodicMessage overwrites bytes 7 to 9
            // afterwards.
            var timeL = getTimeInterval(false, 200);
            transmitArray[8] = timeL[2];
            transmitArray[9] = timeL[3];

            transmitArray[10] = Convert.ToByte(message.dlc);
            // Copies the whole data array regardless of dlc; the three trailer bytes are then
            // written from index 11+dlc.
            for (int i = 0; i < message.data.Length; i++)
            {
                transmitArray[11 + i] = message.data[i];
            }
            transmitArray[11 + message.dlc] = 0x00;
            transmitArray[12 + message.dlc] = 0x00;
            transmitArray[13 + message.dlc] = 0x13;
        }
        public bool SendSingleMessage(TALRETORMessage message)
        {
            try
            {
                // A fixed 23-byte buffer is always written in full; bytes past the trailer stay
                // zero.
                byte[] transmitArray = new byte[23]; //2+4+1+1+2+(dlc)+3
                SendMessageRoutine(transmitArray, message);
                // The frame is built before the open check, so a closed port only costs the build
                // and returns false.
                if (!_serialPort.IsOpen)
                    return false;
                _serialPort.Write(transmitArray, 0, transmitArray.Length);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while building or writing, such as a data array too long for the
                // buffer, is reported as false.
                return false;
            }
        }
        /// <summary>
        /// Nothing here catches exceptions, so a build or write failure propagates to the caller.
        /// </summary>
        public bool SendPeriodicMessage(TALRETORMessage message, int timeInterval, int messageIndex)
        {
            // An index of zero or less sends nothing but still reports success.
            if (messageIndex <= 0) return true;
            byte[] transmitArray = new byte[23]; //2+4+1+1+2+(dlc)+3
            SendMessageRoutine(transmitArray, message);

            // Indexes above 255 make Convert.ToByte throw.
            transmitArray[7] = Convert.ToByte(messageIndex);
            // An interval of 100 yields bytes 0x00 and 0x64 at positions 8 and 9.
            var timeL = getTimeInterval(true, timeInterval);
            transmitArray[8] = timeL[2];
            transmitArray[9] = timeL[3];
            // With the port closed nothing is written, yet true is still returned.
            if (_serialPort.IsOpen)
                _serialPort.Write(transmitArray, 0, transmitArray.Length);
            return true;
        }
        /// <summary>
        /// Consumer side of the raw queue. It scans each chunk byte by byte for a 0x58 marker and
        /// uses the next byte to choose the packet kind and length.
        /// </summary>
        private void ReadTALRETORMessages()
        {
            // Holding the lock for the whole drain also serialises overlapping ticks of the 10 ms
            // timer, which can fire on several thread-pool threads.
            lock (((System.Collections.ICollection)incomingComportMessageQueue).SyncRoot)
            {
                do
                {
                    // An exception inside a chunk, such as an index past the buffer, abandons the
                    // rest of that chunk; the loop then moves on to the next queued chunk.
                    try
                    {
                        if (incomingComportMessageQueue.Count > 0)
                        {
                            byte[] inbuffer = incomingComportMessageQueue.Dequeue();
                            // An empty chunk leaves a pending tail untouched, so it waits for the
                            // next chunk that carries bytes.
                            if (remainingQArray != null)
                                if (inbuffer.Length != 0)
                                {
                                    inbuffer = combineByteArrays(remainingQArray, inbuffer);
                                }
                            for (int i = 0; i < inbuffer.Length; i++)
                            {
                                int packetLen = 0;
                                int df_dlc = 0;
                                bool IsCan = false;
                                bool isExtended = false;
                                bool IsCan1 = true;

                                // At least two bytes are needed to read the marker and its
                                // length/kind byte.
                                if (i + 1 < inbuffer.Length)
                                {
                                    // Bytes that are not 0x58 are skipped one at a time, which
                                    // lets the parser resync after garbage.
                                    if (inbuffer[i] == 0x58)
                                    {
                                        df_dlc = inbuffer[i + 1];
                                        // Values 30 to 38 are standard frames on CAN1 and 40 to 48
                                        // on CAN2; the units digit is the DLC.
                                        if (
                                        (df_dlc >= 30 && df_dlc <=38) ||
                                        (df_dlc >= 40 && df_dlc <= 48) 
                                        )
                                        {
                                            IsCan = true;
                                            isExtended = false;
                                            // Marker, kind byte, 2 ID bytes, 4 timestamp bytes,
                                            // data and a checksum: 32 gives DLC 2 and 11 bytes.
                                            packetLen = (df_dlc % 10) + 9;

                                            if (df_dlc >= 40)
                                            {
                                                IsCan1 = false;
                                            }
                                        }
                                        else if (
                                        (df_dlc >= 50 && df_dlc <= 58) ||
                                          (df_dlc >= 60 && df_dlc <=68)
                                      )
                                        {
                                            IsCan = true;
                                            isExtended = true;
                                            // Same layout with a 4-byte ID: 58 gives DLC 8, a
                                            // 19-byte packet on CAN1, and 68 the same on CAN2.
                                            packetLen = (df_dlc % 10) + 11;
                                            if (df_dlc >= 60)
                                            {
                                                IsCan1 = false;
                                            }
                                        }
                                        else
                                        {
                                            IsCan = false;
                                            // Any other value is taken as the packet's total byte
                                            // length.
                                            packetLen = df_dlc;
                                        }
                                        // The packet runs past this chunk, so the bytes from its
                                        // marker onward are saved and the scan of this chunk
                                        // stops.
                                        if (i + packetLen > inbuffer.Length)
                                        {
                                            remainingQArray = new byte[inbuffer.Length - i];
                                            System.Buffer.BlockCopy(inbuffer, i, remainingQArray, 0, remainingQArray.Length);
                                            break;
                                        }
                                        if (IsCan)
                                        {
                                            remainingQArray = null;
                                            // The checksum XORs every byte from the kind byte
                                            // through the last data byte and must equal the
                                            // packet's final byte. For kind 31 followed by bytes
                                            // 01 02 03 04 05 06 07 AA the result is 0x9B.
                                            int looplen = packetLen - 2;
                                            uint ch = 0;
                                            for (int j = 0; j < looplen; j++)
                                            {
                                                ch ^= inbuffer[i + 1 + j];
                                            }
                                            if (inbuffer[i + packetLen - 1] != ch % 256)
                                            {
                                                // A mismatch ends the whole call. The rest of this
                                                // chunk is not parsed, and chunks still queued wait
                                                // for the next tick.
                                                return;
                                            }
                                            TALRETORMessage CANMesg = new TALRETORMessage();
                                            if (isExtended)
                                            {
                                                // The ID is assembled big-endian from bytes 2 to 5.
                                                CANMesg.id = inbuffer[i + 2];
                                                CANMesg.id = (CANMesg.id << 8) | inbuffer[i + 3];
                                                CANMesg.id = (CANMesg.id << 8) | inbuffer[i + 4];
                                                CANMesg.id = (CANMesg.id << 8) | inbuffer[i + 5];
                                                CANMesg.type = TALRETORMessageType.TALRETOR_MESSAGE_EXTENDED;
                                                CANMesg.channel = IsCan1 ? 0 : 1;
                                                // The 32-bit device timestamp is also big-endian, in
                                                // bytes 6 to 9.
                                                CANMesg.timestamp = inbuffer[i + 6];
                                                CANMesg.timestamp = (CANMesg.timestamp << 8) | inbuffer[i + 7];
                                                CANMesg.timestamp = (CANMesg.timestamp << 8) | inbuffer[i + 8];
                                                CANMesg.timestamp = (CANMesg.timestamp << 8) | inbuffer[i + 9];
                                                CANMesg.dlc = (ushort)(df_dlc % 10);
                                                CANMesg.data = new byte[8];
                                                // Only dlc bytes are copied; the rest of the 8-byte
                                                // array stays zero.
                                                if (CANMesg.dlc > 0)
                                                    Array.Copy(inbuffer, i + 10, CANMesg.data, 0, (int)CANMesg.dlc);
                                            }
                                            else
                                            {
                                                // Standard layout: a 2-byte ID in bytes 2 and 3,
                                                // then the timestamp in bytes 4 to 7 and the data
                                                // from byte 8.
                                                CANMesg.id = inbuffer[i + 2];
                                                CANMesg.id = (CANMesg.id << 8) | inbuffer[i + 3];
                                                CANMesg.type = TALRETORMessageType.TALRETOR_MESSAGE_STANDARD;
                                                CANMesg.channel = IsCan1 ? 0 : 1;
                                                CANMesg.timestamp = inbuffer[i + 4];
                                                CANMesg.timestamp = (CANMesg.timestamp << 8) | inbuffer[i + 5];
                                                CANMesg.timestamp = (CANMesg.timestamp << 8) | inbuffer[i + 6];
                                                CANMesg.timestamp = (CANMesg.timestamp << 8) | inbuffer[i + 7];
                                                CANMesg.dlc = (ushort)(df_dlc % 10);
                                                CANMesg.data = new byte[8];
                                                if (CANMesg.dlc > 0)
                                                    Array.Copy(inbuffer, i + 8, CANMesg.data, 0, (int)CANMesg.dlc);
                                            }
                                            // Same hand-off as pushMsg, done inline.
                                            incomingMessageQueue.Enqueue(CANMesg);
                                            if (OnReceiveTalreTorMessage != null)
                                            {
                                                TalreTorRxEventArgs args = new TalreTorRxEventArgs(incomingMessageQueue);
                                                OnReceiveTalreTorMessage(this, args);
                                            }
                                        }
                                        else if (packetLen == 16 && !IsCan)
                                        {
                                            // Status packet: [2] transmit error count, [3] receive
                                            // error count, [4] error type, high nibble of [6] the
                                            // channel, last byte 0x14.
                                            errCounter++;
                                            TALRETORMessage CANMesg_Identifier = new TALRETORMessage();
                                            CANMesg_Identifier.id = 0x58;
                                            CANMesg_Identifier.dlc = 4;
                                            CANMesg_Identifier.type = TALRETORMessageType.TALRETOR_MESSAGE_STANDARD;
                                            // Without the 0x14 terminator an extra warning message
                                            // is pushed first; the counters are still read and
                                            // reported on a fresh message.
                                            if (inbuffer[i + packetLen - 1] != 0x14)
                                            {
                                                CANMesg_Identifier.frameType = "INVALID PACKAGE ON ERROR FRAME";
                                                pushMsg(CANMesg_Identifier);
                                                CANMesg_Identifier = new TALRETORMessage { id = 0x58, dlc = 4 };
                                            }
                                            byte transmitErrorCounter = inbuffer[i + 2];
                                            byte receiveErrorCounter = inbuffer[i + 3];
                                            byte typeByte = inbuffer[i + 4];
                                            string channelS = ((inbuffer[i + 6] & 0xF0) >> 4) == 1 ? "CAN2" : "CAN1";
                                            // A byte cannot exceed 255, so this matches exactly
                                            // 255. Bus-off takes priority over the passive (128)
                                            // and warning (96) levels tested below.
                                            if (receiveErrorCounter >= 255)
                                            {
                                                CANMesg_Identifier.frameType = "BUSOFF " + channelS;
                                                pushMsg(CANMesg_Identifier);
                                            }
                                            else if (transmitErrorCounter >= 128 || receiveErrorCounter >= 128)
                                            {
                                                CANMesg_Identifier.frameType = "ERROR PASSIVE! " + channelS;
                                                pushMsg(CANMesg_Identifier);
                                            }
                                            else if (transmitErrorCounter >= 96 || receiveErrorCounter >= 96)
                                            {
                                                CANMesg_Identifier.frameType = "ERROR WARNING! " + channelS;
                                                pushMsg(CANMesg_Identifier);
                                                Task.Delay(500);

                                            }
                                            else
                                            {
                                                CANMesg_Identifier.frameType = "OK " + channelS;
                                                pushMsg(CANMesg_Identifier);
                                            }
                                            TALRETORMessage CANMesg_Controller = new TALRETORMessage();
                                            CANMesg_Controller.id = 0x58;
                                            CANMesg_Controller.dlc = 4;
                                            CANMesg_Controller.type = TALRETORMessageType.TALRETOR_MESSAGE_STANDARD;
                                            // Error types 0 to 7 each push one extra message with
                                            // its label; any other value pushes none.
                                            if (typeByte == 0)
                                            {
                                                CANMesg_Controller.frameType = "OK" + channelS;
                                                pushMsg(CANMesg_Controller);
                                            }

                                            if (typeByte == 1)
                                            {
                                                CANMesg_Controller.frameType = "STUFF ERROR";
                                                pushMsg(CANMesg_Controller);
                                            }

                                            if (typeByte == 2)
                                            {
                                                CANMesg_Controller.frameType = "FORM ERROR";
                                                pushMsg(CANMesg_Controller);
                                            }

                                            if (typeByte == 3)
                                            {
                                                CANMesg_Controller.frameType = "Acknowledgement Error";
                                                pushMsg(CANMesg_Controller);
                                            }

                                            if (typeByte == 4)
                                            {
                                                CANMesg_Controller.frameType = "Bit Recessive Error";
                                                pushMsg(CANMesg_Controller);
                                            }

                                            if (typeByte == 5)
                                            {
                                                CANMesg_Controller.frameType = "Bit Dominant Error";
                                                pushMsg(CANMesg_Controller);
                                            }

                                            if (typeByte == 6)
                                            {
                                                CANMesg_Controller.frameType = "CRC Error";
                                                pushMsg(CANMesg_Controller);
                                            }

                                            if (typeByte == 7)
                                            {
                                                CANMesg_Controller.frameType = "Software Error";
                                                pushMsg(CANMesg_Controller);
                                            }


                                        }
                                        else
                                        {
                                            // Generic packet: [2..5] ID, [6] channel and type
                                            // nibbles, [7..8] sub-timestamp, [9..12] main
                                            // timestamp, [13] DLC, data from [14], last byte 0x14.
                                            remainingQArray = null;
                                            // A zero packet length has no terminator of its own.
                                            if (packetLen == 0 || inbuffer[i + packetLen - 1] != 0x14)
                                            {
                                                // A bad terminator ends the whole call, just like a
                                                // checksum mismatch.
                                                return;
                                            }
                                            TALRETORMessage CANMesg = new TALRETORMessage();
                                            byte[] idBytes = new byte[4];
                                            for (int j = 0; j < 4; j++)
                                            {
                                                idBytes[j] = inbuffer[i + j + 2];
                                            }
                                            // The reversal turns the wire's big-endian ID into
                                            // host order for BitConverter on little-endian hosts.
                                            Array.Reverse(idBytes);
                                            uint idValue = BitConverter.ToUInt32(idBytes, 0);


                                            byte channelTypeByte = inbuffer[i + 6];
                                            // The high nibble picks the channel and the low nibble
                                            // the frame type; 0x11 means channel 1, extended.
                                            byte channelByte = (byte)((channelTypeByte >> 4) & 0x0F);
                                            byte typeByte = (byte)(channelTypeByte & 0x0F);
                                            // Any channel nibble other than 1 falls back to
                                            // channel 0.
                                            switch (channelByte)
                                            {
                                                case 0x00:
                                                    CANMesg.channel = 0;
                                                    break;
                                                case 0x01:
                                                    CANMesg.channel = 1;
                                                    break;
                                                default:
                                                    CANMesg.channel = 0;
                                                    break;
                                            }
                                            if (typeByte == 0x0)
                                            {
                                                //Standard
                                                CANMesg.type = TALRETORMessageType.TALRETOR_MESSAGE_STANDARD;
                                            }
                                            else if (typeByte == 0x01)
                                            {
                                                //Extended
                                                CANMesg.type = TALRETORMessageType.TALRETOR_MESSAGE_EXTENDED;
                                            }
                                            else
                                                CANMesg.type = TALRETORMessageType.TALRETOR_MESSAGE_STANDARD;


                                            // A channel nibble of 2 marks an error frame; it is
                                            // still queued on channel 0 with this comment.
                                            if (channelTypeByte == 0x20 || channelTypeByte == 0x21)
                                            {
                                                CANMesg.Comment = "error";
                                            }


                                            var timeStampMilliSec = new byte[2];
                                            for (int j = 0; j < timeStampMilliSec.Length; j++)
                                            {
                                                timeStampMilliSec[j] = inbuffer[i + j + 7];
                                            }


                                            Array.Reverse(timeStampMilliSec);

                                            // Bytes 7 and 8 form a big-endian 16-bit
                                            // sub-timestamp.
                                            uint subTimestamp = BitConverter.ToUInt16(timeStampMilliSec, 0);


                                            var timeStampLocal = new byte[4];
                                            for (int j = 0; j < timeStampLocal.Length; j++)
                                            {
                                                timeStampLocal[j] = inbuffer[i + j + 7 + 2];
                                            }


                                            Array.Reverse(timeStampLocal);
                                            // Bytes 9 to 12 form the big-endian 32-bit main
                                            // timestamp.
                                            uint mainTimestamp = BitConverter.ToUInt32(timeStampLocal, 0);
                                            // Combines the two parts as main*10 + sub/100 with
                                            // integer division; main 5 and sub 250 give 50 + 2 =
                                            // 52.
                                            CANMesg.timestamp = mainTimestamp * 10 + subTimestamp / 100;


                                            // The DLC comes from the packet itself; a value above
                                            // 8 overflows the 8-byte array and throws into the
                                            // catch.
                                            byte dlc = inbuffer[i + 13];
                                            CANMesg.dlc = dlc;

                                            CANMesg.data = new byte[8];
                                            for (int j = 0; j < dlc; j++)
                                            {
                                                CANMesg.data[j] = inbuffer[j + i + 14];
                                            }
                                            CANMesg.id = idValue;


                                            incomingMessageQueue.Enqueue(CANMesg);
                                            if (OnReceiveTalreTorMessage != null)
                                            {
                                                TalreTorRxEventArgs args = new TalreTorRxEventArgs(incomingMessageQueue);
                                                OnReceiveTalreTorMessage(this, args);
                                            }
                                        }
                                        // Moves to the packet's last byte; the loop's i++ then
                                        // lands on the byte after the packet.
                                        i = i + packetLen - 1;


                                    }
                                }
                                // A marker as the chunk's last byte is kept for the next chunk.
                                else if (inbuffer[i] == 0x58)
                                {
                                    // Saves a lone marker so it can pair with the kind byte at the
                                    // start of the next chunk.
                                    remainingQArray = new byte[1];
                                    remainingQArray[0] = 0x58;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                } while (incomingComportMessageQueue.Count > 0);
            }

        }
        /// <summary>
        /// Returns a new array holding a followed by b, used to prepend a saved tail to the next
        /// chunk.
        /// </summary>
        private byte[] combineByteArrays(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, c, 0, a.Length);
            Buffer.BlockCopy(b, 0, c, a.Length, b.Length);
            return c;
        }
        /// <summary>
        /// Runs every 10 ms on a thread-pool thread; each tick drains the raw queue fully.
        /// </summary>
        private void timerReceiveTick(object source, EventArgs e)
        {
            ReadTALRETORMessages();
        }
    }
}
