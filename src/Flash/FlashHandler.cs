/*
 * Runs a flash sequence over CAN for each ready device: a security unlock, a driver upload, an
 * application upload, a validity check and a reset. StartFlash opens the adapter and starts a
 * background worker. Each step goes through TransmitMessage, which sends a frame and, when a
 * response is required, blocks on responseReceivedWaitHandle. The receive callback matches each
 * incoming frame against the static CurrentMessage and sets that handle, so only one request can
 * await an answer at a time. Seed bytes collected from the multi-frame reply fill
 * _aesSeedKey.mcuRawData, which is then encrypted and sent back. Progress, section completion and
 * the end of a run are reported through four events.
 */
using NullFX.CRC;
using priveRia.Communication;
using priveRia.File_Operation;
using priveRia.HardwareDriver;
using priveRia.Model;
using priveRia.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using WCU_Flash.Flash;

namespace priveRia.Flash
{
    /// <summary>
    /// Holds the flashing state for one adapter; CurrentMessage, _aesSeedKey and reqType are
    /// static, so they are shared by every instance.
    /// </summary>
    public class FlashHandler
    {
        /// <summary>
        /// Default time in milliseconds that a ResponseNecessary step waits before TransmitMessage
        /// throws.
        /// </summary>
        private const int RESPONSE_TIMEOUT = 2000;

        public CanHandler CanHandler { get; private set; }
        /// <summary>
        /// Set by HandleTalreTorMessage and consumed by the single WaitOne in TransmitMessage.
        /// Because it auto-resets, each Set releases one wait. A Set that arrives while no one is
        /// waiting stays signalled and releases the next WaitOne at once.
        /// </summary>
        public AutoResetEvent responseReceivedWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// The request whose answer is awaited, assigned just before each ResponseNecessary send.
        /// While it is null, HandleTalreTorMessage ignores every incoming frame.
        /// </summary>
        private static Message CurrentMessage;
        private Thread flashThread;
        /// <summary>
        /// Reset at the start of each worker run; its Elapsed value stamps every progress message
        /// sent during flashing.
        /// </summary>
        private Stopwatch timer = new Stopwatch();
        private ViewModel _viewModel;
        public SrecFile srecFile;
        public DriverFile driverFile;
        public int TotalCanMessageCounter { get; set; }

        /// <summary>
        /// Used as the sender id for the session, DTC, RxTx and successful-reset steps, while the
        /// device's RequestId is used for all the others. It is a public field, so it stays 0
        /// unless a caller sets it.
        /// </summary>
        public uint canPhyAddress;

        /// <summary>
        /// mcuRawData is filled by HandleTalreTorMessage while the seed is read, then passed to
        /// EncryptRawDataToBytes_Managed in FlashWorker.
        /// </summary>
        public static AesSeedKey _aesSeedKey = new AesSeedKey();
        /// <summary>
        /// Set from the type of CurrentMessage's transmit frame whenever a first frame arrives.
        /// While it is ReadSeed, consecutive frames 0x21 to 0x24 are copied into the seed buffer.
        /// It goes back to None after frame 0x24.
        /// </summary>
        private static RequesType reqType = RequesType.None;

        #region EVENTS & DELEGATES

        public delegate void SectionInfoUpdateHandler(object sender, SectionUpdateArgs e);
        public delegate void ProgrammingInfoUpdateHandler(object sender, ProgrammingUpdateArgs e);
        public delegate void CANMessageTransmitHandler(object sender, EventArgs e);
        public delegate void UploadFinishedHandler(object sender, UploadFinishedArgs e);

        /// <summary>
        /// Raised after each successful send whose caller passed fireEvent true, on the thread that
        /// called TransmitMessage.
        /// </summary>
        public event CANMessageTransmitHandler OnCANMessageTransmitted;
        public event ProgrammingInfoUpdateHandler OnProgrammingInfoUpdated;
        /// <summary>
        /// Raised with index 0 after the driver upload and with index 1 after the application
        /// upload.
        /// </summary>
        public event SectionInfoUpdateHandler OnSectionInfoUpdated;
        /// <summary>
        /// IsFailed is true only when StartFlash cannot open the connection. The worker reports
        /// false at the end of every run, even when devices failed.
        /// </summary>
        public event UploadFinishedHandler OnUploadFinished;

        public class UploadFinishedArgs : EventArgs
        {
            public bool IsFailed { get; private set; }
            public UploadFinishedArgs(bool isFailed)
            {
                IsFailed = isFailed;
            }
        }

        public class SectionUpdateArgs : EventArgs
        {
            public List<int> Indexes { get; private set; }
            public SectionUpdateArgs(List<int> indexes)
            {
                Indexes = indexes;
            }
        }

        public class ProgrammingUpdateArgs : EventArgs
        {
            public ProgrammingInfo Info { get; private set; }
            public ProgrammingUpdateArgs(ProgrammingInfo info)
            {
                Info = info;
            }
        }
        #endregion


        public FlashHandler(CanHandler canHandler, ViewModel viewModel)
        {
            Initialize(canHandler, viewModel);
        }

        /// <summary>
        /// Subscribes to the adapter's receive event, so every frame the adapter hands over reaches
        /// HandleTalreTorMessage. The default file objects are built from paths under the working
        /// directory as it is at construction time. ParseFile later replaces them.
        /// </summary>
        private void Initialize(CanHandler canHandler, ViewModel viewModel)
        {
            CanHandler = canHandler;
            _viewModel = viewModel;
            CanHandler.OnTalretorMessageReady += new CanHandler.CanMessageReceivedHandler(canHandler_TalreTorMessageReceived);
            
            srecFile = new SrecFile(Directory.GetCurrentDirectory() + "/pure_output.srec");
            driverFile = new DriverFile(Directory.GetCurrentDirectory() + "/driver.hex");
        }

        /// <summary>
        /// The accessors below pass values straight through to CanHandler, with no checks.
        /// </summary>
        public CanDevice GetCanDevice()
        {
            return CanHandler.Device;
        }

        public void SetCanDevice(CanDevice device)
        {
            CanHandler.Device = device;
        }

        public void SetComportName(string comportName)
        {
            CanHandler.ComportName = comportName;
        }

        public CanIDType GetCanIDType()
        {
            return CanHandler.IDType;
        }

        public void SetCanIDType(CanIDType idType)
        {
            CanHandler.IDType = idType;
        }

        public string GetCanBaudrate()
        {
            return CanHandler.Baudrate;
        }

        public void SetCanBaudrate(string baudrate)
        {
            CanHandler.Baudrate = baudrate;
        }

        /// <summary>
        /// Opens the connection on the caller's thread and then returns at once. Flashing continues
        /// on a new worker thread.
        /// </summary>
        public void StartFlash()
        {
            // An adapter that does not open ends the run, and admin mode with it.
            try
            {
                CanHandler.StartConnection();
            }
            catch (Exception ex)
            {
                InformProgrammingInfoEventSubscribers(timer.Elapsed, "Start Communication Failed:" + ex.Message, DiagnosticMessageState.Negative);
                _viewModel.IsAdminModeEnabled = false;
                InformUploadFinishedEventSubscribers(true);
                return;
            }

            // As a background thread, the worker does not keep the process alive when the
            // application exits.
            flashThread = new Thread(this.FlashWorker) { IsBackground = true };
            flashThread.Start();
        }

        /// <summary>
        /// Flashes each ready device in turn. A failure is caught per device, so the loop moves on
        /// to the next one. After the last device it stops the connection. If admin mode is still
        /// enabled, it waits 500 ms and calls StartFlash, which reopens the connection and starts a
        /// new worker. The cycle repeats until admin mode is cleared or the connection fails to
        /// open.
        /// </summary>
        private void FlashWorker()
        {
            timer.Reset(); timer.Start();

            // GetReadyDevices is called again on each pass and each access. Address is 1-based, so
            // a device with Address 3 updates MuxDevices[2].
            for(int device = 0; device < _viewModel.GetReadyDevices().Count; device++)
            {
                uint reqId = _viewModel.GetReadyDevices()[device].RequestId;
                uint responseid = _viewModel.GetReadyDevices()[device].ResponseId;
                uint phyaddr = canPhyAddress;

                try
                {
                    TotalCanMessageCounter = 0;
                    // Status goes to Orange while the unit is in progress, then to Green on
                    // success or Red on failure.
                    _viewModel.MuxDevices[_viewModel.GetReadyDevices()[device].Address - 1].FlashingStatus = "Orange";
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Start Communication");
                    #region START COMMUNICATION
                    Thread.Sleep(100);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Start Programming Session");
                    // Each step waits for its answer when the built message requires one. A
                    // timeout throws, which skips the rest of the sequence and lands in the catch
                    // below. Each step is followed by a 100 ms pause.
                    TransmitMessage(FlashProtocol.GetProgrammingSession(phyaddr, responseid), true, 100, RESPONSE_TIMEOUT);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Control DTC Off");
                    TransmitMessage(FlashProtocol.GetControlDtcOff(phyaddr, responseid), true, 100, RESPONSE_TIMEOUT);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Disable RxTx");
                    TransmitMessage(FlashProtocol.GetDisableRxTx(phyaddr, responseid), true, 100, RESPONSE_TIMEOUT);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Initiate programming session");
                    // This step gets a 4000 ms timeout instead of the default 2000 ms.
                    TransmitMessage(FlashProtocol.GetInitiateProgrammingSession(reqId, responseid), true, 100, 4000);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Unlock ECU (Security Access)");
                    // The seed request is released by the matching first frame, whose bytes 4 to 7
                    // become mcuRawData[0..3]. The flow-control step that follows is released by
                    // consecutive frame 0x24. By that point frames 0x21 to 0x24 have filled
                    // indices 4 to 31, so the buffer holds 32 bytes before encryption.
                    TransmitMessage(FlashProtocol.GetRequestSeed(reqId, responseid), true, 100, RESPONSE_TIMEOUT);
                    TransmitMessage(FlashProtocol.GetFlowControlOfRequestSeed(reqId, responseid), true, 100, RESPONSE_TIMEOUT);

                    // The arguments 1 and "OR" are passed through as they stand.
                    byte[] datas = _aesSeedKey.EncryptRawDataToBytes_Managed(_aesSeedKey.mcuRawData, 1, "OR");

                    // The encrypted bytes are appended as hex after "2702". The whole payload is
                    // split into ISO-TP frames by IsoTpUtils, with 122 passed through as given.
                    List<IsoTpCanMessage> secaccmessages = IsoTpUtils.CreateIsoTpMessages(reqId, CanUtils.StringToByteArray("2702" + CanUtils.ByteArrayToString(datas)), 122);
                    // A single Message object is reused for every frame. Only its data changes
                    // between sends, so every frame before the last is sent without waiting.
                    Message transmitMessageSec = new Message(CanUtils.CreateTalreTorMessage(reqId, "")
                                                        , TransmitType.ResponseNotNecessary
                                                        , CanUtils.CreateTalreTorMessage(responseid, "300000"));

                    for (int i = 0; i < secaccmessages.Count; i++)
                    {
                        transmitMessageSec.TransmitMessage.HexStringData = CanUtils.ByteArrayToString(secaccmessages[i].Data);
                        // Only the last frame waits, for up to 5000 ms, for the expected reply. A
                        // 1 ms pause follows each frame.
                        if (i == secaccmessages.Count - 1)
                        {
                            transmitMessageSec.TransmitType = TransmitType.ResponseNecessary;
                            transmitMessageSec.ResponseMessage = CanUtils.CreateTalreTorMessage(responseid, "026702");
                        }
                        TransmitMessage(transmitMessageSec, true, 1, 5000);
                    }
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "ECU Unlocked");
                    #endregion

                    #region DRIVER UPLOAD
                    // Index 0 makes UploadFile send the memoryAddress string as the
                    // request-download frame.
                    UploadFile(driverFile, 0, "100B340044200000", reqId, responseid);
                    InformSectionInfoEventSubscribers(new List<int> { 0 });
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Erase memory 1");
                    // The erase request goes out as two frames. The first carries fixed data
                    // written over the protocol default.
                    Message msg = FlashProtocol.GetMemoryErase1(reqId, responseid);
                    msg.TransmitMessage.HexStringData = "100D3101FF004400";
                    TransmitMessage(msg, true, 10, 10000);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Erase memory 2");
                    msg = FlashProtocol.GetMemoryErase2(reqId, responseid);
                    // This frame is built from the first srec segment: the first 6 hex characters
                    // of its start address, then its length as 8 lowercase hex digits. For
                    // example, start "123456..." and length 106496 give "21" + "123456" +
                    // "0001a000", 16 characters or 8 bytes.
                    msg.TransmitMessage.HexStringData = "21" + srecFile.Segments[0].StartAddress.Substring(0, 6) + Convert.ToString(srecFile.Segments[0].DataLength, 16).PadLeft(8, '0');
                    TransmitMessage(msg, true, 10, 10000);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Driver Uploaded.. Application flashing..");
                    #endregion

                    #region APPLICATION UPLOAD
                    // Index 1 makes UploadFile build the request-download frames from each
                    // segment's own start address. The memoryAddress argument is not used on that
                    // path.
                    UploadFile(srecFile, 1, "100B340044004402", reqId, responseid);
                    InformSectionInfoEventSubscribers(new List<int> { 1 });
                    #endregion

                    #region CHECK VALID ROUTINE
                    // The key routine goes first, then the check routine, whose answer must match
                    // "057101FF0100" through EqualsFlash.
                    CheckValidSoftwareRoutine(reqId, responseid);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Check Routine");
                    msg = FlashProtocol.GetStartCheckRoutine(reqId, responseid);
                    msg.TransmitMessage.HexStringData = "043101FF01";
                    msg.ResponseMessage.HexStringData = "057101FF0100";
                    TransmitMessage(msg, true, 300, 5000);
                    #endregion

                    #region RESET
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "ECU Reset - Hard Reset");
                    // The reset uses the physical address and a 1000 ms timeout. Its pause is the
                    // last step before the unit is marked Green.
                    TransmitMessage(FlashProtocol.GetEcuReset(phyaddr, responseid), true, 100, 1000);
                    #endregion
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "ECU Flashed Successfully", DiagnosticMessageState.Positive);
                    _viewModel.MuxDevices[_viewModel.GetReadyDevices()[device].Address - 1].FlashingStatus = "Green";
                    _viewModel.MuxDevices[_viewModel.GetReadyDevices()[device].Address - 1].SuccessCounter++;
                }
                catch (Exception ex)
                {
                    // A failure marks the unit Red and counts it. A reset with the request id and
                    // the default timeout is then tried.
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "ECU Flash Sequence Failed:" + ex.Message, DiagnosticMessageState.Negative);
                    _viewModel.MuxDevices[_viewModel.GetReadyDevices()[device].Address - 1].FlashingStatus = "Red";
                    _viewModel.MuxDevices[_viewModel.GetReadyDevices()[device].Address - 1].FailCounter++;
                    try
                    {
                        InformProgrammingInfoEventSubscribers(timer.Elapsed, "ECU Reset - Hard Reset");
                        TransmitMessage(FlashProtocol.GetEcuReset(reqId, responseid), true, 1, RESPONSE_TIMEOUT);
                    }
                    catch (Exception) {}
                }
            }
            InformProgrammingInfoEventSubscribers(timer.Elapsed, "Stop Communication");
            InformUploadFinishedEventSubscribers(false);
            InformProgrammingInfoEventSubscribers(timer.Elapsed, "Stopped");

            // The connection is closed before the admin-mode restart, because StartFlash opens it
            // again.
            CanHandler.StopConnection();

            if (_viewModel.IsAdminModeEnabled)
            {
                Thread.Sleep(500);
                StartFlash();
            }
        }

        /// <summary>
        /// Sends "310103040102" followed by srecFile.KeyString as ISO-TP frames, using the same
        /// single reused message as the security key. Only the last frame waits, for up to 5000 ms.
        /// A timeout throws to the caller, which in FlashWorker fails the device.
        /// </summary>
        public void CheckValidSoftwareRoutine(uint reqId, uint responseId)
        {
            List<IsoTpCanMessage> isotpmessages = IsoTpUtils.CreateIsoTpMessages(reqId, CanUtils.StringToByteArray("310103040102" + srecFile.KeyString), 262);
            Message startMessage = new Message(CanUtils.CreateTalreTorMessage(reqId, "")
                                                , TransmitType.ResponseNotNecessary
                                                , CanUtils.CreateTalreTorMessage(responseId, "300000"));

            for (int i = 0; i < isotpmessages.Count; i++)
            {
                startMessage.TransmitMessage.HexStringData = CanUtils.ByteArrayToString(isotpmessages[i].Data);
                if (i == isotpmessages.Count - 1)
                {
                    startMessage.TransmitType = TransmitType.ResponseNecessary;
                    // A single frame beginning "057101030400" also releases this wait, through the
                    // prefix check in HandleTalreTorMessage.
                    startMessage.ResponseMessage = CanUtils.CreateTalreTorMessage(responseId, "0571010304");
                }
                TransmitMessage(startMessage, true, 1, 5000);
            }
        }
        /// <summary>
        /// The three Inform methods build the argument object only when there is a subscriber. They
        /// invoke handlers on the calling thread, which is the worker thread during flashing.
        /// </summary>
        private void InformProgrammingInfoEventSubscribers(TimeSpan timestamp, string message, DiagnosticMessageState messageState = DiagnosticMessageState.Neutral)
        {
            if (OnProgrammingInfoUpdated != null)
            {
                ProgrammingUpdateArgs eventArgs = new ProgrammingUpdateArgs(new ProgrammingInfo(timestamp, message, messageState));
                OnProgrammingInfoUpdated(this, eventArgs);
            }
        }

        private void InformSectionInfoEventSubscribers(List<int> indexes)
        {
            if (OnSectionInfoUpdated != null)
            {
                SectionUpdateArgs eventArgs = new SectionUpdateArgs(indexes);
                OnSectionInfoUpdated(this, eventArgs);
            }
        }

        private void InformUploadFinishedEventSubscribers(bool isFailed)
        {
            if(OnUploadFinished != null)
            {
                UploadFinishedArgs eventArgs = new UploadFinishedArgs(isFailed);
                OnUploadFinished(this, eventArgs);
            }
        }

        /// <summary>
        /// Only closes the connection. It does not touch the worker thread or admin mode.
        /// </summary>
        public void StopFlash()
        {
            CanHandler.StopConnection();
        }

        /// <summary>
        /// Chooses the parser from the lowercased extension, so "App.SREC" is handled as ".srec".
        /// The field is replaced before parsing, so a failed parse still leaves the new object in
        /// place. Errors are stamped with the time of day, because the flash timer may not be
        /// running. A null path makes ToLower throw.
        /// </summary>
        public bool ParseFile(string FilePath)
        {
            string extension = Path.GetExtension(FilePath).ToLower();

            switch (extension)
            {
                case ".srec":
                    srecFile = new SrecFile(FilePath);
                    if(!srecFile.ParseFile())
                    {
                        InformProgrammingInfoEventSubscribers(DateTime.Now.TimeOfDay, "SREC FILE ERROR, check format/signature", DiagnosticMessageState.Negative);
                        return false;
                    }
                    break;
                case ".hex":
                    driverFile = new DriverFile(FilePath);
                    if (!driverFile.ParseFile())
                    {
                        InformProgrammingInfoEventSubscribers(DateTime.Now.TimeOfDay, "DRIVER.HEX FILE ERROR, check driver.hex file!", DiagnosticMessageState.Negative);
                        return false;
                    }
                    break;
                default:
                    InformProgrammingInfoEventSubscribers(DateTime.Now.TimeOfDay, "Unsupported file type: " + extension, DiagnosticMessageState.Negative);
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks only the application file. The driver file is not checked.
        /// </summary>
        public bool IsFilesReady()
        {
            if (srecFile == null || srecFile.Filename == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// For each segment, sends a two-frame request download, then each package as one ISO-TP
        /// transfer, then a transfer exit. A checksum compare runs once after all segments. Index
        /// chooses how the request download is built. A file with no segments skips straight to the
        /// checksum frames.
        /// </summary>
        private void UploadFile(AbstractFile file, int index, string memoryAddress, uint requestId, uint responseId)
        {
            foreach (FileSegment segment in file.Segments)
            {
                // Once a package has sent 0x92 (146) consecutive frames, one frame waits for flow
                // control "300000" and the count restarts. The counter is incremented before the
                // test, so frames 1 to 145 go out unacknowledged and the 146th waits.
                int msgCounterDeviceMax = 0x92;
                // Number of packages in the segment, rounded up. For example, if MaxLastPackageSize
                // were 1024 and DataLength 2304, this gives 3 packages, and the last one carries the
                // remaining 256 bytes; 2048 bytes give 2 full packages.
                int packageCount = (segment.DataLength + FlashProtocol.MaxLastPackageSize - 1) / FlashProtocol.MaxLastPackageSize;
                // Full packages use MaxPackageSize as their ISO-TP length. Only the final package
                // switches to lastpacketlength.
                int messageLenghtTotal = FlashProtocol.MaxPackageSize;
                int msgCounterFc = 0, messageLenghtTotalCounter = 0;
                // The package counter is 1-based, so it matches the block counter sent after "36"
                // and the one expected in the "0476" reply.
                int packageCounter = 1;
                int lastpacketlength = 0;

                InformProgrammingInfoEventSubscribers(timer.Elapsed, "Request Download");
                Message requestDownload = FlashProtocol.GetRequestDownload(requestId, responseId);

                if (index == 1)
                {
                    // For the application, the start address is split across frames: 4 hex
                    // characters in the first frame, the next 2 in the consecutive frame below.
                    requestDownload.TransmitMessage.HexStringData = "100B34004400" + segment.StartAddress.Substring(0, 4);
                    TransmitMessage(requestDownload, true, 10, RESPONSE_TIMEOUT);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Transfer Data");
                    requestDownload = FlashProtocol.GetConsecutiveData(requestId, responseId);
                    // For a length of 4096 this frame is "21" + 2 address characters + "00001000"
                    // + "00", 14 characters or 7 bytes.
                    requestDownload.TransmitMessage.HexStringData = "21" + segment.StartAddress.Substring(4, 2) + Convert.ToString(segment.DataLength, 16).PadLeft(8, '0') + "00";
                    TransmitMessage(requestDownload, true, 10, RESPONSE_TIMEOUT);
                }
                else
                {
                    requestDownload.TransmitMessage.HexStringData = memoryAddress;
                    TransmitMessage(requestDownload, true, 10, RESPONSE_TIMEOUT);
                    InformProgrammingInfoEventSubscribers(timer.Elapsed, "Transfer Data");
                    requestDownload = FlashProtocol.GetConsecutiveData(requestId, responseId);
                    // The driver's second frame has no address part: "2110", the length as 8 hex
                    // digits, then "00".
                    requestDownload.TransmitMessage.HexStringData = "2110" + Convert.ToString(segment.DataLength, 16).PadLeft(8, '0') + "00";
                    TransmitMessage(requestDownload, true, 10, RESPONSE_TIMEOUT);
                }

                // Length of the last package's transfer request: the data of the last package plus
                // two bytes. The two bytes are the "36" and block-counter bytes written ahead of
                // the data. With the example above this is 256 + 2 = 258. Full packages use
                // MaxPackageSize, 1024 + 2 on the same rule.
                lastpacketlength = (segment.DataLength - 1) % FlashProtocol.MaxLastPackageSize + 1 + 2;

                try
                {
                    for (; packageCounter <= packageCount; packageCounter++)
                    {
                        if (packageCounter == packageCount)
                        {
                            messageLenghtTotal = lastpacketlength;
                        }

                        // A package longer than 7 bytes is sent as a first frame plus consecutive
                        // frames. Only a last package carrying 5 or fewer data bytes fits in a
                        // single frame.
                        if (messageLenghtTotal > 7)
                        {
                            // The first frame packs "1", a 3-digit length, "36", the counter
                            // modulo 256 and the first 4 data bytes, 16 hex characters in all. For
                            // length 258 and package 3 it starts "1102" "36" "03". Package 257
                            // sends "01".
                            Queue<string> dataqueue = GetDataQueueOfPackage(segment.Packages[packageCounter - 1]);
                            requestDownload = FlashProtocol.GetTransferDataStart(requestId, responseId);
                            requestDownload.TransmitMessage.HexStringData = "1" + Convert.ToString(messageLenghtTotal, 16).PadLeft(3, '0') + "36" + Convert.ToString(packageCounter % 256, 16).PadLeft(2, '0') + dataqueue.Dequeue();
                            TransmitMessage(requestDownload, true, 0, RESPONSE_TIMEOUT);

                            requestDownload = FlashProtocol.GetTransferDataContinue(requestId, responseId);
                            // Stopping at one remaining chunk leaves the last piece for the final
                            // frame below, which waits for the package reply.
                            while (dataqueue.Count > 1)
                            {
                                msgCounterFc++;
                                messageLenghtTotalCounter++;

                                // The sequence nibble runs 1 to 15, wraps to 0 and continues, so
                                // the first consecutive frame after a first frame carries 1.
                                if (msgCounterFc == 16)
                                {
                                    msgCounterFc = 0;
                                }

                                if (messageLenghtTotalCounter < msgCounterDeviceMax)
                                {
                                    requestDownload.TransmitType = TransmitType.ResponseNotNecessary;
                                }
                                else
                                {
                                    requestDownload.TransmitType = TransmitType.ResponseNecessary;
                                    requestDownload.ResponseMessage.HexStringData = "300000";
                                    messageLenghtTotalCounter = 0;
                                }
                                requestDownload.TransmitMessage.HexStringData = "2" + Convert.ToString(msgCounterFc, 16) + dataqueue.Dequeue();
                                
                                // PCAN and Vector adapters get no pause between consecutive
                                // frames. Other adapters get 1 ms.
                                if(_viewModel.IsPcanSelected || _viewModel.IsVectorSelected)
                                {
                                    TransmitMessage(requestDownload, true, 0, RESPONSE_TIMEOUT);
                                }
                                else
                                {
                                    TransmitMessage(requestDownload, true, 1, RESPONSE_TIMEOUT);
                                }
                            }
                            // A fresh message is built for the final frame, so it does not inherit
                            // the flow-control response set inside the loop.
                            requestDownload = FlashProtocol.GetTransferDataContinue(requestId, responseId);
                            requestDownload.TransmitType = TransmitType.ResponseNotNecessary;
                            msgCounterFc++;

                            if (msgCounterFc == 16)
                            {
                                msgCounterFc = 0;
                            }
                            requestDownload.TransmitMessage.HexStringData = "2" + Convert.ToString(msgCounterFc, 16) + dataqueue.Dequeue();
                            // The last frame of a package waits for "0476" plus the block counter.
                            // HandleTalreTorMessage releases on any single frame starting with
                            // "0476".
                            requestDownload.ResponseMessage.HexStringData = "0476" + Convert.ToString(packageCounter, 16).PadLeft(2, '0');
                            requestDownload.TransmitType = TransmitType.ResponseNecessary;

                            TransmitMessage(requestDownload, true, 0, RESPONSE_TIMEOUT);
                        }
                        else
                        {
                            requestDownload = FlashProtocol.GetTransferDataStart(requestId, responseId);
                            // The single frame is a 2-digit length, "36", the counter and the
                            // data. For 3 data bytes the length is 5, giving 14 hex characters.
                            requestDownload.TransmitMessage.HexStringData = Convert.ToString(messageLenghtTotal, 16).PadLeft(2, '0') + "36" + Convert.ToString(packageCounter % 256, 16).PadLeft(2, '0') + segment.Packages[packageCounter - 1];
                            requestDownload.ResponseMessage.HexStringData = "0476" + Convert.ToString(packageCounter, 16).PadLeft(2, '0');
                            requestDownload.TransmitType = TransmitType.ResponseNecessary;

                            TransmitMessage(requestDownload, true, 1, RESPONSE_TIMEOUT);
                        }
                        // Resetting both counters makes each package restart at sequence 1 with a
                        // fresh block-size count.
                        msgCounterFc = 0;
                        messageLenghtTotalCounter = 0;
                    }
                }
                catch (Exception ex)
                {
                    // An exception inside the package loop is written to the console and ends the
                    // upload, so the unit fails before transfer exit and checksum.
                    Console.WriteLine("Ex : " + ex.Message);
                    throw;
                }
                InformProgrammingInfoEventSubscribers(timer.Elapsed, "Request Transfer Exit");
                // Each segment ends with a transfer exit followed by a 1000 ms pause before the
                // next segment starts.
                TransmitMessage(FlashProtocol.GetTransferExit(requestId, responseId), true, 1000, RESPONSE_TIMEOUT);
            }
            InformProgrammingInfoEventSubscribers(timer.Elapsed, "Compare Checksum");
            Message elem = FlashProtocol.GetFirstDataOfChecksum(requestId, responseId);
            // The checksum compare goes out as two frames. The second carries file.Checksum and
            // waits up to 60000 ms, the longest wait in the sequence.
            elem.TransmitMessage.HexStringData = "100A310103040101";
            TransmitMessage(elem, true, 1, RESPONSE_TIMEOUT);

            elem = FlashProtocol.GetConsecutiveDataOfChecksum(requestId, responseId);
            elem.TransmitMessage.HexStringData = "210000" + file.Checksum + "000000";

            TransmitMessage(elem, true, 1, 60000);
        }

        /// <summary>
        /// Splits a package's hex string: the first 8 characters (4 bytes) go to the first frame,
        /// and the rest go out in 14-character (7-byte) chunks, one per consecutive frame.
        /// Substring throws if the string is shorter than 8 characters. This path is reached only
        /// for packages of at least 6 bytes, which is 12 characters.
        /// </summary>
        private Queue<string> GetDataQueueOfPackage(string dataPackage)
        {
            Queue<string> dataQueue = new Queue<string>();
            dataQueue.Enqueue(dataPackage.Substring(0, 8));
            foreach (string data in priveRiaUtils.SplitStringIntoChunks(dataPackage.Substring(8), 14))
            {
                dataQueue.Enqueue(data);
            }
            return dataQueue;
        }

        /// <summary>
        /// Throws when there is no handler or no device is selected. Message types other than the
        /// two handled cases send nothing.
        /// </summary>
        public void TransmitMessage(Message message, bool fireEvent, int delay, int responseTimeout = RESPONSE_TIMEOUT)
        {
            if (CanHandler == null || CanHandler.Device == CanDevice.NONE)
            {
                throw new Exception("Transmit operation is unsuccessful.");
            }

            switch (message.TransmitType)
            {
                case TransmitType.ResponseNecessary:
                    // CurrentMessage is assigned before sending so that a reply arriving on the
                    // receive path is matched against this request and not the previous one.
                    CurrentMessage = message;
                    CanHandler.SendCANMessage(message.TransmitMessage);

                    //Wait till message received as response
                    if (responseReceivedWaitHandle.WaitOne(responseTimeout))
                    {
                        if (fireEvent && OnCANMessageTransmitted != null)
                        {
                            OnCANMessageTransmitted(this, new EventArgs());
                        }
                        if (delay != 0)
                        {
                            Thread.Sleep(delay);
                        }
                        return;
                    }
                    // A timeout throws a generic exception. CurrentMessage keeps this request, so
                    // later frames are still matched against it.
                    throw new Exception("Transmit operation is unsuccessful.");
                case TransmitType.ResponseNotNecessary:
                    CanHandler.SendCANMessage(message.TransmitMessage);
                    if (fireEvent && OnCANMessageTransmitted != null)
                    {
                        OnCANMessageTransmitted(this, new EventArgs());
                    }
                    if (delay != 0)
                    {
                        Thread.Sleep(delay);
                    }
                    break;
                default:
                    break;
            }
        }

        private void canHandler_TalreTorMessageReceived(TALRETORMessage canMsg)
        {
            // binaryData is a string of binary digits. It is turned into 16 hex digits,
            // zero-padded on the left, so the prefix checks in HandleTalreTorMessage see a
            // fixed-width 8-byte frame. Convert.ToUInt64 throws on more than 64 digits.
            canMsg.HexStringData = Convert.ToUInt64(canMsg.binaryData, 2).ToString("X").PadLeft(16, '0');
            HandleTalreTorMessage(canMsg);
        }

        /// <summary>
        /// Classifies the frame with TransportProtocol.GetMessageType and sets the wait handle when
        /// the frame answers CurrentMessage. During a seed read it also copies seed bytes. Frames
        /// that match nothing are ignored.
        /// </summary>
        private void HandleTalreTorMessage(TALRETORMessage message)
        {
            if (CurrentMessage == null)
                return;

            switch (TransportProtocol.GetMessageType(message))
            {
                case MessageType.Single:

                    // These prefixes release the waiter whatever response CurrentMessage expects.
                    // Any in-flight step counts them as an answer; a routine answer only when it
                    // reports success (00).
                    if (message.HexStringData.StartsWith("057101030400"))
                    {
                        responseReceivedWaitHandle.Set();
                        return;
                    }
                    if (message.HexStringData.StartsWith("0476"))
                    {
                        responseReceivedWaitHandle.Set();
                        return;
                    }
                    if (message.HexStringData.StartsWith("065083") ||
                        message.HexStringData.StartsWith("025083") ||
                        message.HexStringData.StartsWith("065002") ||
                        message.HexStringData.StartsWith("025002"))
                    {
                        responseReceivedWaitHandle.Set();
                        return;
                    }
                    // Any other single frame releases the wait only when EqualsFlash matches it
                    // with the expected response.
                    if (message.EqualsFlash(CurrentMessage.ResponseMessage))
                    {
                        responseReceivedWaitHandle.Set();
                        return;
                    }
                    break;
                case MessageType.First:

                    #region Read seed check
                    // The request type comes from what was sent, not from the incoming frame, so a
                    // first frame counts as a seed reply only while a seed request is in flight.
                    reqType = TransportProtocol.GetRequestType(CurrentMessage.TransmitMessage);
                    if (reqType == RequesType.ReadSeed)
                    {
                        // The first 32 binary digits, which are 4 bytes, must equal the expected
                        // response's. Bytes 4 to 7 then become mcuRawData[0..3].
                        if (message.binaryData.Substring(0, 32) == CurrentMessage.ResponseMessage.binaryData.Substring(0, 32))
                        {
                            for(int tmp = 0; tmp < 4; tmp++)
                            {
                                _aesSeedKey.mcuRawData[tmp] = message.data[tmp + 4];
                            }
                            responseReceivedWaitHandle.Set();
                            return;
                        }
                    }
                    #endregion
                    break;
                case MessageType.Consecutive:
                    #region Read seed check
                    if (reqType == RequesType.ReadSeed)
                    {
                        // Frame 0x21 fills indices 4 to 10, 0x22 fills 11 to 17, 0x23 fills 18 to
                        // 24 and 0x24 fills 25 to 31. Each copies data bytes 1 to 7.
                        if (message.data[0] == 0x21)
                        {
                            for (int tmp = 1; tmp < 8; tmp++)
                            {
                                _aesSeedKey.mcuRawData[tmp + 3] = message.data[tmp];
                            }
                            return;
                        }
                        if (message.data[0] == 0x22)
                        {
                            for (int tmp = 1; tmp < 8; tmp++)
                            {
                                _aesSeedKey.mcuRawData[tmp + 3 + 7] = message.data[tmp];
                            }
                            return;
                        }
                        if (message.data[0] == 0x23)
                        {
                            for (int tmp = 1; tmp < 8; tmp++)
                            {
                                _aesSeedKey.mcuRawData[tmp + 3 + 14] = message.data[tmp];
                            }
                            return;
                        }
                        if (message.data[0] == 0x24)
                        {
                            for (int tmp = 1; tmp < 8; tmp++)
                            {
                                _aesSeedKey.mcuRawData[tmp + 3 + 21] = message.data[tmp];
                            }
                            // Only the last seed frame releases the wait, and it clears reqType so
                            // that later consecutive frames are not copied.
                            reqType = RequesType.None;
                            responseReceivedWaitHandle.Set();
                            return;
                        }
                    }
                    #endregion
                    break;
                case MessageType.Flow:
                    // A flow-control frame releases the wait when Equals, called with 0 and 3,
                    // matches it with the expected response.
                    if (message.Equals(CurrentMessage.ResponseMessage, 0, 3))
                    {
                        responseReceivedWaitHandle.Set();
                    }
                    break;
                default:
                    break;
            }
        }

    }
}
