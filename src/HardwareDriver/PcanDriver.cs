/*
 * Drives one PEAK CAN channel through the PCANBasic API. It opens the channel from a hex handle
 * string and a baud-rate label, sends frames built from hex strings or TALRETORMessage objects,
 * and turns received frames into TALRETORMessage entries in IncomingMessageQueue. Reception runs
 * on a MicroTimer that Initialize starts: each tick registers an AutoResetEvent with the channel,
 * waits briefly, then drains the receive buffer into the queue under its SyncRoot and raises
 * OnReceivePCanMessage for each valid frame. ReadMessage is a separate one-frame polling path that
 * fills the same queue under the same lock but encodes the identifier differently. The constructor
 * performs Initialize, and Uninitialize stops the timer.
 */
using System;
using System.Threading;
using Peak.Can.Basic;
using TPCANHandle = System.UInt16;
using System.Collections.Generic;
using priveRia.Utils;
using System.Globalization;
using System.Linq;

namespace priveRia.HardwareDriver
{
    public class PcanDriver
    {
        /// <summary>
        /// Hands subscribers the driver's live queue rather than a snapshot, so a handler that
        /// dequeues removes entries for every other reader too.
        /// </summary>
        public class PCanRxEventArgs : EventArgs
        {
            public Queue<TALRETORMessage> TalreTorMessQueue { get; private set; }

            public PCanRxEventArgs(Queue<TALRETORMessage> talreTorMessQueue)
            {
                this.TalreTorMessQueue = talreTorMessQueue;
            }
        }

        private MicroTimer _timerReceive;
        /// <summary>
        /// Both receive paths lock on this queue's SyncRoot, so assigning a new queue also changes
        /// the lock object that later reads use.
        /// </summary>
        public Queue<TALRETORMessage> IncomingMessageQueue { get; set; } = new Queue<TALRETORMessage>();

        public bool _pausePushing = false;

        /// <summary>
        /// Its wait handle is passed to PCANBasic as the receive notification on every timer tick;
        /// being auto-reset, one successful WaitOne clears it again.
        /// </summary>
        private AutoResetEvent m_ReceiveEvent;	// Receive-Event

        public TPCANHandle m_PcanHandle;
        public event PCanMessReceiveHandler OnReceivePCanMessage;
        public delegate void PCanMessReceiveHandler(object sender, PCanRxEventArgs e);

        /// <summary>
        /// Set only to true, and never back to false, not even by Uninitialize.
        /// </summary>
        private bool _isHwValid = false;

        // ****************************************************
        public PcanDriver(string pcanDeviceName, string strBaudrate)
        {
            InitTimer();
            Initialize(pcanDeviceName, strBaudrate);
        }

        private void InitTimer()
        {
            // Created once; Initialize starts it and Uninitialize stops it, so reopening the
            // channel reuses this same timer object.
            _timerReceive = new MicroTimer(100);
        }

        private void StartTimer()
        {
            // Each call adds one more subscription, so calling Initialize twice without StopTimer
            // runs timerReceive_Elapsed twice per tick.
            _timerReceive.MicroTimerElapsed += new MicroTimer.MicroTimerElapsedEventHandler(timerReceive_Elapsed);
            _timerReceive.Start();
        }

        public void StopTimer()
        {
            // A new delegate over the same instance method compares equal to the subscribed one,
            // so this removes one earlier subscription.
            _timerReceive.MicroTimerElapsed -= new MicroTimer.MicroTimerElapsedEventHandler(timerReceive_Elapsed);
            _timerReceive.Stop();
        }

        public TPCANStatus Initialize(string pcanDeviceName, string strBaudrate)
        {
            // The device name is read as hex, e.g. "51" gives handle 81; non-hex text throws
            // FormatException and values above FFFF throw OverflowException.
            m_PcanHandle = Convert.ToUInt16(pcanDeviceName, 16);
            m_ReceiveEvent = new AutoResetEvent(false);
            // The type, port 0x100 and interrupt 3 are PCANBasic's arguments for non-plug-and-play
            // hardware; other hardware ignores them.
            TPCANStatus stsResult = PCANBasic.Initialize(m_PcanHandle, GetBaudRate(strBaudrate), TPCANType.PCAN_TYPE_ISA, 0x100, 3);

            // The timer starts whatever status Initialize returned, so reads are attempted even on
            // a channel that failed to open.
            StartTimer();
            // Only the illegal-hardware status clears validity; any other error, e.g. a channel
            // already in use, still marks the hardware as valid.
            if (stsResult != TPCANStatus.PCAN_ERROR_ILLHW)
            {
                _isHwValid = true;
            }
            return stsResult;
        }

        public TPCANStatus Uninitialize(string pcanDeviceName)
        {
            // Overwrites m_PcanHandle, so later sends and reads use the handle parsed from this
            // argument.
            m_PcanHandle = Convert.ToUInt16(pcanDeviceName, 16);
            TPCANStatus stsResult = PCANBasic.Uninitialize(m_PcanHandle);

            StopTimer();

            return stsResult;
        }

        public bool IsPcanHardwareIsValid()
        {
            return _isHwValid;
        }

        private TPCANBaudrate GetBaudRate(string baudrate)
        {
            // Matching is exact and case-sensitive, so "500k" or an empty string falls to the 500K
            // default.
            switch (baudrate)
            {
                case "5K": return TPCANBaudrate.PCAN_BAUD_5K;
                case "10K": return TPCANBaudrate.PCAN_BAUD_10K;
                case "33K": return TPCANBaudrate.PCAN_BAUD_33K;
                case "47K": return TPCANBaudrate.PCAN_BAUD_47K;
                case "50K": return TPCANBaudrate.PCAN_BAUD_50K;
                case "83K": return TPCANBaudrate.PCAN_BAUD_83K;
                case "95K": return TPCANBaudrate.PCAN_BAUD_95K;
                case "100K": return TPCANBaudrate.PCAN_BAUD_100K;
                case "125K": return TPCANBaudrate.PCAN_BAUD_125K;
                case "250K": return TPCANBaudrate.PCAN_BAUD_250K;
                case "500K": return TPCANBaudrate.PCAN_BAUD_500K;
                case "800K": return TPCANBaudrate.PCAN_BAUD_800K;
                case "1M": return TPCANBaudrate.PCAN_BAUD_1M;

                default: return TPCANBaudrate.PCAN_BAUD_500K;
            }
        }

        /// <summary>
        /// Reads at most one frame per call and, unlike ReadPCANMessages, raises no event and fills
        /// ProcessValidMessage's fields with an identifier that has bit 31 set.
        /// </summary>
        public TPCANStatus ReadMessage()
        {
            // We execute the "Read" function of the PCANBasic                
            TPCANMsg CANMsg;
            TPCANTimestamp CANTimeStamp;
            TPCANStatus stsResult = PCANBasic.Read(m_PcanHandle, out CANMsg, out CANTimeStamp);
            // Only a frame read without error is queued.
            if (stsResult == TPCANStatus.PCAN_ERROR_OK)
            {
                TALRETORMessage talreTorMessageReceived = new TALRETORMessage();

                // A uint always formats to exactly eight hex digits here, e.g. 0x123 becomes
                // "00000123".
                string idHex = string.Format("{0:X8}", CANMsg.ID);
                string idFixed = FixIdString(idHex);
                // Example: ID 0x18FF1234 gives "18FF1234", FixIdString turns it into "98FF1234",
                // and the stored id is 0x98FF1234.
                long numVal = long.Parse(idFixed, System.Globalization.NumberStyles.HexNumber);
                talreTorMessageReceived.id = (uint)numVal;

                talreTorMessageReceived.dlc = CANMsg.LEN;

                // A zero length is reported as 8, so empty frames look like full ones to
                // consumers.
                if (talreTorMessageReceived.dlc == 0)
                {
                    talreTorMessageReceived.dlc = 8;
                }

                talreTorMessageReceived.data = new byte[8];

                // All eight bytes are copied whatever the length, so bytes past dlc hold whatever
                // the driver left there.
                for (int i = 0; i < 8; i++)
                {
                    talreTorMessageReceived.data[i] = CANMsg.DATA[i];
                }

                // Combines milliseconds, their overflow counter and microseconds into
                // microseconds, then multiplies by 1000 to get nanoseconds; e.g. millis 2, micros
                // 500, overflow 0 gives 2,500,000.
                talreTorMessageReceived.timestamp = Convert.ToUInt64((CANTimeStamp.micros + 1000 * (long)CANTimeStamp.millis + 0x100000000 * 1000 * (long)CANTimeStamp.millis_overflow) * 1000);
                talreTorMessageReceived.channel = 0;

                // _pausePushing only affects this polling path. Frames read through the timer are
                // always queued. The queue's SyncRoot is the lock the timer path holds as well.
                if (talreTorMessageReceived != null && !_pausePushing)
                {
                    lock (((System.Collections.ICollection)IncomingMessageQueue).SyncRoot)
                    {
                        IncomingMessageQueue.Enqueue(talreTorMessageReceived);
                    }
                }
            }
            return stsResult;
        }

        /// <summary>
        /// Sets the top bit of a 32-bit hex identifier: a leading '0' becomes '8' and '1' becomes
        /// '9', and three to seven digits are padded with '8' then zeros, e.g. "123" gives
        /// "80000123". An eight-digit string starting with any other digit, or a length outside
        /// three to eight, returns an empty string.
        /// </summary>
        public string FixIdString(string idString)
        {
            string idFixed = string.Empty;
            if (idString.Length == 8)
            {
                if (idString.ElementAt(0) == '0')
                {
                    idFixed = "8" + idString.Substring(1);
                }
                else if (idString.ElementAt(0) == '1')
                {
                    idFixed = "9" + idString.Substring(1);
                }                
            }
            else if(idString.Length == 7)
            {
                idFixed = "8" + idString;
            }
            else if(idString.Length == 6)
            {
                idFixed = "80" + idString;
            }
            else if(idString.Length == 5)
            {
                idFixed = "800" + idString;
            }
            else if(idString.Length == 4)
            {
                idFixed = "8000" + idString;
            }
            else if(idString.Length == 3)
            {
                idFixed = "80000" + idString;
            }

            return idFixed;
        }

        public bool SendSingleMessage(string strID, UInt16 dlc, string dataString, int channel)
        {
            TPCANMsg CANMsg;
            CANMsg = new TPCANMsg();
            CANMsg.DATA = new byte[8];

            // strID is parsed as hex; the loop below reads two hex characters per data byte, so
            // dataString needs at least 2*dlc characters, e.g. dlc 2 and "0A1B" give bytes 0x0A,
            // 0x1B.
            CANMsg.ID    = Convert.ToUInt32(strID, 16);
            CANMsg.LEN   = Convert.ToByte(dlc);

            // A dlc above 8 overruns the eight-byte DATA array and throws
            // IndexOutOfRangeException.
            for (int i = 0; i < dlc; i++)
            {
                CANMsg.DATA[i] = Convert.ToByte(dataString.Substring(i * 2, 2), 16);
            }
            
            // The frame type follows the text length, not the value: "7FF" stays standard (MSGTYPE
            // keeps its zero default), while "0123" is sent extended.
            if (strID.Length > 3)
            {
                CANMsg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            }
            
            // Any status other than OK, such as a full transmit queue, is reported only as false.
            if (PCANBasic.Write(m_PcanHandle, ref CANMsg) != TPCANStatus.PCAN_ERROR_OK)
            {
                return false;
            }

            return true;
        }


        public bool SendSingleMessage(TALRETORMessage talreTorMessage)
        {
            TPCANMsg CANMsg;
            CANMsg = new TPCANMsg();
            CANMsg.DATA = new byte[8];

            CANMsg.ID  = talreTorMessage.id;
            CANMsg.LEN = Convert.ToByte(talreTorMessage.dlc);

            // talreTorMessage.data must hold at least dlc bytes, and a dlc above 8 overruns DATA.
            for (int i = 0; i < talreTorMessage.dlc; i++)
            {
                CANMsg.DATA[i] = talreTorMessage.data[i];
            }

            // 2047 (0x7FF) is the largest 11-bit identifier, so 0x800 and above go out as 29-bit
            // extended frames.
            if (talreTorMessage.id > 2047)
            {
                CANMsg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            }
            else
            {
                CANMsg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
            }

            if (PCANBasic.Write(m_PcanHandle, ref CANMsg) != TPCANStatus.PCAN_ERROR_OK)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on each timer tick: registers the event, waits up to 10 ms for it, and if signalled
        /// drains every pending frame in one locked batch.
        /// </summary>
        private void ReadPCANMessages()
        {
            TPCANStatus stsResult;

            // Sets the handle of an Event used for notification for CAN messages reception.
            UInt32 iBuffer = Convert.ToUInt32(m_ReceiveEvent.SafeWaitHandle.DangerousGetHandle().ToInt32());
            // The handle is registered again on every tick rather than once after Initialize.
            stsResult = PCANBasic.SetValue(m_PcanHandle, TPCANParameter.PCAN_RECEIVE_EVENT, ref iBuffer, sizeof(UInt32));

            // Réception du message
            if (m_ReceiveEvent.WaitOne(10))
            {
                // Any exception during the drain, including one thrown by an OnReceivePCanMessage
                // handler, is swallowed, and reading resumes on the next tick.
                try
                {
                    // The lock is held across the whole drain and the events raised inside it, so
                    // handlers run holding it and ReadMessage on another thread waits until the
                    // batch ends.
                    lock (((System.Collections.ICollection)IncomingMessageQueue).SyncRoot)
                    {
                        // Stops on an illegal-operation or not-initialised status, or once the
                        // receive-queue-empty flag bit is set in the returned status, which is
                        // tested as a bit because statuses can be combined.
                        do
                        {
                            stsResult = ReadPCANMessagesHelper();
                        }
                        while ((TPCANStatus.PCAN_ERROR_ILLOPERATION != stsResult) && (TPCANStatus.PCAN_ERROR_INITIALIZE != stsResult) && (!Convert.ToBoolean(stsResult & TPCANStatus.PCAN_ERROR_QRCVEMPTY)));
                    }
                }
                catch (Exception)
                {
                    // Si erreur fonction ou CAN fermé
                }
            }
        }

        /// <summary>
        /// Reads one frame and dispatches it by status; only an exact receive-queue-empty status
        /// skips processing, so an empty flag combined with other bits takes the default branch.
        /// </summary>
        public TPCANStatus ReadPCANMessagesHelper()
        {
            // We execute the "Read" function of the PCANBasic                
            TPCANMsg CANMsg;
            TPCANTimestamp CANTimeStamp;
            TPCANStatus stsResult = PCANBasic.Read(m_PcanHandle, out CANMsg, out CANTimeStamp);
            if (stsResult != TPCANStatus.PCAN_ERROR_QRCVEMPTY)
            {
                switch (stsResult)
                {
                    case TPCANStatus.PCAN_ERROR_OK:
                        ProcessValidMessage(CANMsg, CANTimeStamp);
                        break;
                    case TPCANStatus.PCAN_ERROR_BUSHEAVY:
                        ProcessInvalidMessage(CANMsg, CANTimeStamp, "BUSHEAVY");
                        break;
                    case TPCANStatus.PCAN_ERROR_BUSLIGHT:
                        ProcessInvalidMessage(CANMsg, CANTimeStamp, "BUSLIGHT");
                        break;
                    case TPCANStatus.PCAN_ERROR_BUSOFF:
                        ProcessInvalidMessage(CANMsg, CANTimeStamp, "BUSOFF");
                        break;
                    default:
                        ProcessInvalidMessage(CANMsg, CANTimeStamp, "PCAN-ERROR-FRAME");
                        break;
                }
            }
            return stsResult;
        }

        /// <summary>
        /// Expects its caller to hold the queue's SyncRoot, as ReadPCANMessages does; the public
        /// ReadPCANMessagesHelper reaches here without taking it.
        /// </summary>
        private void ProcessValidMessage(TPCANMsg CANMsg, TPCANTimestamp CANTimeStamp)
        {
            TALRETORMessage talreTorMessageReceived = new TALRETORMessage();

            // Keeps only the 29 identifier bits, so flag bits above them never reach
            // TALRETORMessage.id.
            CANMsg.ID = CANMsg.ID & 0x1FFFFFFF;

            talreTorMessageReceived.id = CANMsg.ID;

            talreTorMessageReceived.dlc = CANMsg.LEN;

            if (talreTorMessageReceived.dlc == 0)
            {
                talreTorMessageReceived.dlc = 8;
            }

            talreTorMessageReceived.data = new byte[8];

            for (int i = 0; i < 8; i++)
            {
                talreTorMessageReceived.data[i] = CANMsg.DATA[i];
            }

            talreTorMessageReceived.timestamp = Convert.ToUInt64((CANTimeStamp.micros + 1000 * (long)CANTimeStamp.millis + 0x100000000 * 1000 * (long)CANTimeStamp.millis_overflow) * 1000);
            talreTorMessageReceived.channel = 0;

            if (talreTorMessageReceived != null)
            {
                // The enqueue happens before the event, so a handler already finds this frame in
                // the queue it is given.
                IncomingMessageQueue.Enqueue(talreTorMessageReceived);

                if (OnReceivePCanMessage != null)
                {
                    // A new args object wraps the same queue for each frame, so a batch of frames
                    // raises one event per frame.
                    PCanRxEventArgs eventArgs = new PCanRxEventArgs(IncomingMessageQueue);
                    OnReceivePCanMessage(this, eventArgs);
                }
            }
        }

        /// <summary>
        /// Converts a frame read with a bus or error status the same way ProcessValidMessage does,
        /// with the same masking, length and timestamp rules.
        /// </summary>
        private void ProcessInvalidMessage(TPCANMsg CANMsg, TPCANTimestamp CANTimeStamp, string errorString)
        {
            TALRETORMessage talreTorMessageReceived = new TALRETORMessage();

            CANMsg.ID = CANMsg.ID & 0x1FFFFFFF;

            talreTorMessageReceived.id = CANMsg.ID;

            talreTorMessageReceived.dlc = CANMsg.LEN;

            if (talreTorMessageReceived.dlc == 0)
            {
                talreTorMessageReceived.dlc = 8;
            }

            talreTorMessageReceived.data = new byte[8];

            for (int i = 0; i < 8; i++)
            {
                talreTorMessageReceived.data[i] = CANMsg.DATA[i];
            }

            talreTorMessageReceived.timestamp = Convert.ToUInt64((CANTimeStamp.micros + 1000 * (long)CANTimeStamp.millis + 0x100000000 * 1000 * (long)CANTimeStamp.millis_overflow) * 1000);
            talreTorMessageReceived.channel = 0;
            // The label comes from the status switch in ReadPCANMessagesHelper, e.g. "BUSOFF".
            talreTorMessageReceived.frameType = errorString;
        }

        /// <summary>
        /// Queries the channel for the handle last set by Initialize or Uninitialize.
        /// </summary>
        public TPCANStatus GetStatus()
        {
            return PCANBasic.GetStatus(m_PcanHandle);
        }

        /// <summary>
        /// Each tick triggers one register-wait-drain cycle, so a slow drain delays the next
        /// cycle's work.
        /// </summary>
        private void timerReceive_Elapsed(object sender, EventArgs e)
        {
            ReadPCANMessages();
        }
    }
}
