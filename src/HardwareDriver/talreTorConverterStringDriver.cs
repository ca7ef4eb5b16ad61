using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Timers;
using priveRia.Utils;

namespace priveRia.HardwareDriver
{
    /// <summary>
    /// Text-protocol driver. The adapter exchanges ASCII frames wrapped in '&lt;' … '&gt;'.
    /// Received characters are queued one by one and reassembled on a background thread.
    /// </summary>
    public class talreTorConverterStringDriver
    {
        public event TalreTorMessReceiveHandler OnReceiveTalreTorMessage;

        public delegate void TalreTorMessReceiveHandler(object sender, TalreTorRxEventArgs e);

        public class TalreTorRxEventArgs : EventArgs
        {
            public ConcurrentQueue<TALRETORMessage> TalreTorConcurrentMessQueue { get; private set; }

            public TalreTorRxEventArgs(ConcurrentQueue<TALRETORMessage> talreTorConcurrentMessQueue)
            {
                TalreTorConcurrentMessQueue = talreTorConcurrentMessQueue;
            }
        }

        readonly SerialPort _serialPort = new SerialPort();
        readonly Handshake _handshake;
        /// <summary>
        /// Fixed at 256000 baud with even parity. Unlike the binary driver, the constructor does
        /// not take a serial rate.
        /// </summary>
        readonly int _baudRate = 256000;
        readonly int _dataBits = 8;
        readonly Parity _parity = Parity.Even;
        readonly StopBits _stopBits = StopBits.One;
        readonly int _readBufferSize = 32000;
        readonly string _portName;
        public ConcurrentQueue<char> receivedCharQueue { get; set; }
        public int frameDepth { get; set; }
        public string CanBaudRate { get; set; }
        public ConcurrentQueue<TALRETORMessage> incomingMessageQueue { get; set; }
        Thread mergeSplittedDataThread;
        System.Timers.Timer timerReceive;
        /// <summary>
        /// Only ever waited on with a 10 ms timeout. It acts as the poll interval of the merge
        /// loop, because nothing in this file calls Set on it. It exists before the port opens.
        /// </summary>
        private readonly AutoResetEvent _pollWaitEvent = new AutoResetEvent(false);
        public talreTorConverterStringDriver(string comportName, string canBaudRate)
        {
            _portName = comportName;
            CanBaudRate = canBaudRate;
            frameDepth = 0;
            incomingMessageQueue = new ConcurrentQueue<TALRETORMessage>();

            receivedCharQueue = new ConcurrentQueue<char>();
            // Open subscribes this handler again only after taking this subscription off, so
            // ReadMessageEventHandler runs once per DataReceived event.
            _serialPort.DataReceived += ReadMessageEventHandler;
            Initialize();
        }


        public void Initialize()
        {
            if (Open())
            {
                OpenPort();
            }
        }

        private void InitTimer()
        {

            timerReceive = new System.Timers.Timer();
            timerReceive.Elapsed += new ElapsedEventHandler(timerReceiveTick);
            timerReceive.Interval = 10;
            timerReceive.Enabled = true;

        }
        private void timerReceiveTick(object sender, ElapsedEventArgs e)
        {
            MergeSplittedData();
        }
        private void StopTimer()
        {
            timerReceive.Stop();
        }
        private void StartTimer()
        {
            timerReceive.Start();

        }
        /// <summary>
        /// The port is closed on a separate thread after a 250 ms pause. SerialPort.Close can block
        /// while a DataReceived handler is still running.
        /// </summary>
        public void Uninitalize()
        {
            Thread.Sleep(250);
            Thread UnInitThread = new Thread(CloseSerialOnExit);
            UnInitThread.Start();
        }
        #region helper_functions
        private void OpenPort()
        {
            Thread.Sleep(250);
            _serialPort.Open();
            if (_serialPort.IsOpen)
            {
                // Configures CAN1 with the bus rate right after opening, for example
                // "<C,CAN1,500000>". Any echoed reply that contains "C,CAN1" is discarded in
                // HandleTALRETORMessage.
                _serialPort.WriteLine("<C,CAN1," + ConvertCanBaudRateString(CanBaudRate) + ">");
            }
        }
        private string ConvertCanBaudRateString(string canBaudRate)
        {
            return canBaudRate.Replace("K", "000");
        }
        private bool Open()
        {
            try
            {

                _serialPort.BaudRate = _baudRate;
                _serialPort.DataBits = _dataBits;
                _serialPort.Handshake = _handshake;
                _serialPort.Parity = _parity;
                _serialPort.PortName = _portName;
                _serialPort.StopBits = _stopBits;
                _serialPort.ReadBufferSize = _readBufferSize;
                _serialPort.DataReceived -= ReadMessageEventHandler;
                _serialPort.DataReceived += ReadMessageEventHandler;

            }
            catch
            {
                return false;
            }

            return true;
        }
        private void CloseSerialOnExit()
        {
            _serialPort.DataReceived -= ReadMessageEventHandler;

            _serialPort.Close();
        }

        #endregion
        public void ReadMessageEventHandler(object sender, SerialDataReceivedEventArgs e)
        {
            TryEnqueueReceivedMessage(_serialPort.ReadExisting());
        }

        public void TryEnqueueReceivedMessage(string message)
        {
            try
            {
                // "\\n" is the two characters backslash and n, not a newline. Real newlines are
                // removed later during conversion.
                var messageArr = message.Replace("\\n", "").ToCharArray();
                foreach (var item in messageArr)
                {
                    receivedCharQueue.Enqueue(item);
                }
                // The merge loop is started lazily on the first received data and runs for the
                // life of the object, on a background thread that does not keep the process alive.
                if (mergeSplittedDataThread == null)
                {
                    mergeSplittedDataThread = new Thread(MergeSplittedData) { IsBackground = true };
                    mergeSplittedDataThread.Start();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Endless loop that rebuilds frames from the character queue. frameDepth is the
        /// nesting depth: '&lt;' opens a new fragment at depth+1, '&gt;' completes and dispatches
        /// the current one, and spaces are dropped. Characters outside any '&lt;' … '&gt;' are
        /// discarded.
        /// </summary>
        public void MergeSplittedData()
        {
            try
            {
                Dictionary<int, string> messageFragmentDictionary = new Dictionary<int, string>();
                char tempChar = ' ';
                while (true)
                {
                    while (receivedCharQueue.Count > 0)
                    {
                        receivedCharQueue.TryDequeue(out tempChar);
                        if (tempChar != ' ')
                        {
                            if (tempChar == '<')
                            {
                                frameDepth++;
                            }
                            if (frameDepth > 0 && tempChar != '>')
                            {
                                if (!messageFragmentDictionary.ContainsKey(frameDepth))
                                {
                                    messageFragmentDictionary[frameDepth] = "";
                                }
                                messageFragmentDictionary[frameDepth] += tempChar;
                            }

                            if (tempChar == '>' && frameDepth != 0)
                            {
                                messageFragmentDictionary[frameDepth] += tempChar;
                                // A frame whose handling fails is dropped; the loop goes on.
                                try
                                {
                                    HandleTALRETORMessage(messageFragmentDictionary[frameDepth]);
                                }
                                catch (Exception ex)
                                {
                                }
                                messageFragmentDictionary.Remove(frameDepth);
                                frameDepth--;
                            }

                        }
                    }
                    _pollWaitEvent.WaitOne(10, true);
                }
            }
            catch (Exception ex)
            {
            }
        }
        public void HandleTALRETORMessage(string message)
        {
            // The configure echo and anything else that is not a received frame are not queued.
            if (message.Contains("C,CAN1") || !message.StartsWith("<R,"))
            {
                return;
            }
            incomingMessageQueue.Enqueue(ConvertStringMessageToTalretorMessage(message));
            if (OnReceiveTalreTorMessage != null)
            {
                TalreTorRxEventArgs args = new TalreTorRxEventArgs(incomingMessageQueue);
                OnReceiveTalreTorMessage(this, args);
            }
        }
        /// <summary>
        /// Parses "&lt;R,id,dlc,data&gt;", where id is hex. A malformed string returns a default
        /// message: id 0, dlc 8, eight zero bytes.
        /// </summary>
        private TALRETORMessage ConvertStringMessageToTalretorMessage(string message)
        {
            TALRETORMessage retVal = new TALRETORMessage();
            try
            {
                // Delete all other characters
                message = message.Replace("<R,", "");
                message = message.Replace(">", "");
                message = message.Replace("\n", "");

                string[] dataSplitArray = message.Split(',');

                retVal.id = Convert.ToUInt32(dataSplitArray[0], 16);
                retVal.dlc = Convert.ToUInt16(dataSplitArray[1]);
                retVal.data = CanUtils.StringToByteArray(dataSplitArray[2]);
            }
            catch (Exception ex)
            {

            }
            return retVal;
        }

        /// <summary>
        /// Formats "&lt;T,CAN1,id,S|E,D,dlc,data&gt;\r\n" with the id in hex. IDs up to 0x7FF are
        /// marked S (standard), anything higher E.
        /// </summary>
        private string ConvertTalretorMessageToStringMessage(TALRETORMessage CANMsg)
        {
            string sendMessage = "<T,CAN1,";
            sendMessage += String.Format("{0:X}", CANMsg.id);
            if (CANMsg.id <= 0x7FF)
                sendMessage += ",S,D,";
            else
                sendMessage += ",E,D,";
            sendMessage += CANMsg.dlc;
            sendMessage += "," + CanUtils.ByteArrayToString(CANMsg.data);
            sendMessage += ">\r\n";
            return sendMessage;
        }
        public bool SendSingleMessage(TALRETORMessage message)
        {
            string CANMesg = ConvertTalretorMessageToStringMessage(message);
            try
            {
                _serialPort.Write(CANMesg);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
