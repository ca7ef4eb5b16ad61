using priveRia.HardwareDriver;
using System;

namespace priveRia.Communication
{
    /// <summary>
    /// Opens the driver of the chosen adapter, sends frames through it and passes every received
    /// frame on as OnTalretorMessageReady, with its text fields (HexStringData, binaryData)
    /// filled.
    /// </summary>
    public class CanHandler
    {
        /// <summary>
        /// The CAN-USB adapter's serial link runs at 787500 baud, the driver's own default.
        /// </summary>
        private const string TALRETOR_USB_BAUDRATE = "787500";

        public delegate void CanMessageReceivedHandler(TALRETORMessage message);
        public event CanMessageReceivedHandler OnTalretorMessageReady;

        public CanDevice Device { get; set; } = CanDevice.NONE;
        /// <summary>
        /// The PCAN channel handle in hex ("51" is the first USB channel), or the serial port of
        /// a converter.
        /// </summary>
        public string ComportName { get; set; }
        public CanIDType IDType { get; set; }
        /// <summary>
        /// The CAN bit rate, such as "500K".
        /// </summary>
        public string Baudrate { get; set; }

        private PcanDriver _pcanDriver;
        private talreTorConverterDriver _talreTorDriver;
        private talreTorConverterStringDriver _talreTorStringDriver;
        private readonly object _connectionLock = new object();

        public void StartConnection()
        {
            lock (_connectionLock)
            {
                switch (Device)
                {
                    case CanDevice.PCAN:
                        _pcanDriver = new PcanDriver(ComportName, Baudrate);
                        _pcanDriver.OnReceivePCanMessage += pcanDriver_OnReceivePCanMessage;
                        break;
                    case CanDevice.TALRETOR:
                        _talreTorDriver = new talreTorConverterDriver(ComportName, Baudrate, Baudrate, TALRETOR_USB_BAUDRATE);
                        _talreTorDriver.OnReceiveTalreTorMessage += talreTorDriver_OnReceiveTalreTorMessage;
                        break;
                    case CanDevice.TALRETOR_STRING:
                        _talreTorStringDriver = new talreTorConverterStringDriver(ComportName, Baudrate);
                        _talreTorStringDriver.OnReceiveTalreTorMessage += talreTorStringDriver_OnReceiveTalreTorMessage;
                        break;
                }
            }
        }

        /// <summary>
        /// Harmless when nothing is connected, so it may run twice or before any start.
        /// </summary>
        public void StopConnection()
        {
            lock (_connectionLock)
            {
                if (_pcanDriver != null)
                {
                    _pcanDriver.OnReceivePCanMessage -= pcanDriver_OnReceivePCanMessage;
                    _pcanDriver.Uninitialize(ComportName);
                    _pcanDriver = null;
                }
                if (_talreTorDriver != null)
                {
                    _talreTorDriver.OnReceiveTalreTorMessage -= talreTorDriver_OnReceiveTalreTorMessage;
                    _talreTorDriver.Uninitalize();
                    _talreTorDriver = null;
                }
                if (_talreTorStringDriver != null)
                {
                    _talreTorStringDriver.OnReceiveTalreTorMessage -= talreTorStringDriver_OnReceiveTalreTorMessage;
                    _talreTorStringDriver.Uninitalize();
                    _talreTorStringDriver = null;
                }
            }
        }

        /// <summary>
        /// Throws when no driver is connected, so that a flash run stopped by StopConnection
        /// fails at once instead of waiting for answers.
        /// </summary>
        public bool SendCANMessage(TALRETORMessage message)
        {
            if (_pcanDriver != null)
            {
                return _pcanDriver.SendSingleMessage(message);
            }
            if (_talreTorDriver != null)
            {
                return _talreTorDriver.SendSingleMessage(message);
            }
            if (_talreTorStringDriver != null)
            {
                return _talreTorStringDriver.SendSingleMessage(message);
            }
            throw new InvalidOperationException("No CAN connection.");
        }

        private void pcanDriver_OnReceivePCanMessage(object sender, PcanDriver.PCanRxEventArgs e)
        {
            while (e.TalreTorMessQueue.Count > 0)
            {
                PassOn(e.TalreTorMessQueue.Dequeue());
            }
        }

        private void talreTorDriver_OnReceiveTalreTorMessage(object sender, talreTorConverterDriver.TalreTorRxEventArgs e)
        {
            while (e.TalreTorMessQueue.Count > 0)
            {
                PassOn(e.TalreTorMessQueue.Dequeue());
            }
        }

        private void talreTorStringDriver_OnReceiveTalreTorMessage(object sender, talreTorConverterStringDriver.TalreTorRxEventArgs e)
        {
            TALRETORMessage message;
            while (e.TalreTorConcurrentMessQueue.TryDequeue(out message))
            {
                PassOn(message);
            }
        }

        private void PassOn(TALRETORMessage message)
        {
            // ToString fills HexStringData and binaryData from the received data bytes.
            message.ToString();
            OnTalretorMessageReady?.Invoke(message);
        }
    }
}
