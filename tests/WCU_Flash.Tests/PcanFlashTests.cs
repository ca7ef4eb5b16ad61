/*
 * Flashes units end to end over PCANBasic channels, either by running the program or by driving a
 * FlashHandler directly, and checks each unit's FlashingStatus, SuccessCounter and FailCounter
 * after a silent unit, a stop at chosen steps, a refused checksum or key, admin-mode repeats and a
 * driver image of whole packages. NewFlashHandler adds two ready units, selects PCAN on 51 and
 * parses both sample images; FlashUntilAdminModeIsOff starts the run, waits for each
 * OnUploadFinished while admin mode stays on, then calls StopFlash. Tests hook
 * OnProgrammingInfoUpdated and OnCANMessageTransmitted to act at a chosen step.
 */
using Peak.Can.Basic;
using priveRia.Communication;
using priveRia.Flash;
using priveRia.HardwareDriver;
using priveRia.Model;
using priveRia.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WCU_Flash.Tests
{
    public class PcanFlashTests
    {
        [Fact]
        public void TwoUnitsInOneRun_BothEndGreen()
        {
            (int exitCode, string output) = Samples.Run("PCAN", "51", "500K", "18DB33F1", Samples.Application, Samples.Driver, "18DA10F1:18DAF110", "7E0:7E8");

            // One unit on 29-bit and one on 11-bit identifiers in the same run; both must end
            // Green with progress reaching 100 %.
            Assert.Equal(0, exitCode);
            Assert.Contains("Progress: 100 %", output);
            Assert.Contains("1\tGreen\t1\t0", output);
            Assert.Contains("2\tGreen\t1\t0", output);
        }

        [Fact]
        public void AUnitThatNothingAnswers_EndsRed_AndTheUnitAfterItGreen()
        {
            (int exitCode, string output) = Samples.Run("PCAN", "51", "500K", "7DF", Samples.Application, Samples.Driver, "700:708", "7E1:7E9");

            // Nothing answers on 700, so unit 1 fails, yet unit 2 is still flashed; one failed
            // unit is enough for exit code 1.
            Assert.Equal(1, exitCode);
            Assert.Contains("1\tRed\t0\t1", output);
            Assert.Contains("2\tGreen\t1\t0", output);
        }

        [Fact]
        public void StopFlashDuringARun_EndsItWithTheUnflashedUnitsRed()
        {
            ViewModel viewModel = new ViewModel();
            FlashHandler flashHandler = NewFlashHandler(viewModel);
            flashHandler.OnProgrammingInfoUpdated += (sender, e) =>
            {
                // The stop is asked from inside the row handler as soon as the first Transfer Data
                // row appears.
                if (e.Info.Message == "Transfer Data")
                {
                    flashHandler.StopFlash();
                }
            };

            FlashUntilAdminModeIsOff(flashHandler, viewModel);

            // Both units end Red with one failure, including the one whose turn never came.
            Assert.All(viewModel.MuxDevices, unit => Assert.Equal(("Red", 0, 1), (unit.FlashingStatus, unit.SuccessCounter, unit.FailCounter)));
        }

        [Fact]
        public void StopFlashDuringTheTransfer_EndsTheUnitsBeforeTransferExit()
        {
            ViewModel viewModel = new ViewModel();
            FlashHandler flashHandler = NewFlashHandler(viewModel);
            List<string> rows = new List<string>();
            // -1 means counting has not started; the Transfer Data row sets it to 0, and the
            // second frame sent after that triggers the stop.
            int sentSinceTransferData = -1;
            flashHandler.OnProgrammingInfoUpdated += (sender, e) =>
            {
                rows.Add(e.Info.Message);
                if (e.Info.Message == "Transfer Data")
                {
                    sentSinceTransferData = 0;
                }
            };
            // The download request's last frame, then the first frame of the first package.
            flashHandler.OnCANMessageTransmitted += (sender, e) =>
            {
                if (sentSinceTransferData >= 0 && ++sentSinceTransferData == 2)
                {
                    flashHandler.StopFlash();
                }
            };

            FlashUntilAdminModeIsOff(flashHandler, viewModel);

            Assert.All(viewModel.MuxDevices, unit => Assert.Equal("Red", unit.FlashingStatus));
            // Stopping mid-transfer must skip the Request Transfer Exit step.
            Assert.DoesNotContain("Request Transfer Exit", rows);
        }

        [Fact]
        public void ADriverImageOfWholePackages_FlashesGreen()
        {
            string driver = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".hex");
            // 64 records of 16 bytes: one segment of exactly 1024 bytes.
            File.WriteAllLines(driver, Enumerable.Range(0, 64).Select(line =>
            {
                byte[] record = new byte[] { 16, (byte)(line >> 4), (byte)(line << 4), 0 }.Concat(Enumerable.Range(0, 16).Select(i => (byte)(line + i))).ToArray();
                return ":" + Convert.ToHexString(record) + ((byte)-record.Sum(b => b)).ToString("X2");
            }).Append(":00000001FF"));

            try
            {
                (int exitCode, string output) = Samples.Run("PCAN", "51", "500K", "7DF", Samples.Application, driver, "7E4:7EC");

                Assert.Equal(0, exitCode);
                Assert.Contains("1\tGreen\t1\t0", output);
            }
            finally
            {
                File.Delete(driver);
            }
        }

        [Fact]
        public void AChecksumThatTheUnitRefuses_EndsItRedAtThatStep()
        {
            ViewModel viewModel = new ViewModel();
            FlashHandler flashHandler = NewFlashHandler(viewModel);
            // Only the first unit stays, so the run ends after it.
            viewModel.MuxDevices.RemoveAt(1);
            // A checksum other than the parsed 84be, which the unit refuses.
            flashHandler.driverFile.Checksum = "0000";
            List<string> rows = new List<string>();
            flashHandler.OnProgrammingInfoUpdated += (sender, e) => rows.Add(e.Info.Message);
            AutoResetEvent uploadFinished = new AutoResetEvent(false);
            flashHandler.OnUploadFinished += (sender, e) => uploadFinished.Set();

            // The checksum answer is awaited for 60 s.
            flashHandler.StartFlash();
            // 90 s leaves room over the 60 s checksum wait.
            Assert.True(uploadFinished.WaitOne(90000));
            flashHandler.StopFlash();

            Assert.Equal("Red", viewModel.MuxDevices[0].FlashingStatus);
            Assert.Contains("Compare Checksum", rows);
            // The unit's run stops at Compare Checksum, with no Erase memory 1 row after it.
            Assert.DoesNotContain("Erase memory 1", rows);
        }

        [Fact]
        public void PcanDriver_ReportsItsOwnChannel_AndQueuesNoFrameFromAFailedRead()
        {
            // Channel 52 keeps this driver's Uninitialize off channel 51, which the FlashHandler
            // tests here use; PCANBasic keeps its channels in one static dictionary.
            PcanDriver driver = new PcanDriver("52", "500K");
            Assert.Equal(TPCANStatus.PCAN_ERROR_OK, driver.GetStatus());

            driver.Uninitialize("52");

            // PCANBasic.Read fails on the uninitialized channel, and the message it still hands
            // back must not be queued.
            Assert.Equal(TPCANStatus.PCAN_ERROR_INITIALIZE, driver.ReadMessage());
            Assert.Empty(driver.IncomingMessageQueue);
        }

        [Fact]
        public void EqualsFlash_ComparesASingleFrameWithALengthAboveSeven()
        {
            // First byte 0x0F: single-frame type 0 with length 15, above the 7 bytes a classic
            // single frame carries.
            TALRETORMessage received = CanUtils.CreateTalreTorMessage(0x7E8, "0F01020304050607");

            Assert.True(received.EqualsFlash(CanUtils.CreateTalreTorMessage(0x7E8, "0F01020304050607")));
        }

        [Fact]
        public void AdminMode_RepeatsTheRunUntilItIsSwitchedOff()
        {
            ViewModel viewModel = new ViewModel { IsAdminModeEnabled = true };
            FlashHandler flashHandler = NewFlashHandler(viewModel);
            int rounds = 0;
            // Round 1 leaves admin mode on (1 < 2) and round 2 turns it off, so exactly two runs
            // happen.
            flashHandler.OnUploadFinished += (sender, e) => viewModel.IsAdminModeEnabled = ++rounds < 2;

            FlashUntilAdminModeIsOff(flashHandler, viewModel);

            // Each unit is Green with two successes from the two runs.
            Assert.All(viewModel.MuxDevices, unit => Assert.Equal(("Green", 2, 0), (unit.FlashingStatus, unit.SuccessCounter, unit.FailCounter)));
        }

        [Fact]
        public void AUnitThatRefusesTheKey_EndsRedWithoutBeingReportedUnlocked()
        {
            ViewModel viewModel = new ViewModel();
            FlashHandler flashHandler = NewFlashHandler(viewModel);
            List<string> rows = new List<string>();
            int sentSinceUnlockStarted = -1;
            flashHandler.OnProgrammingInfoUpdated += (sender, e) =>
            {
                rows.Add(e.Info.Message);
                // Only the first Unlock row, the first unit's, starts the count.
                if (e.Info.Message == "Unlock ECU (Security Access)" && rows.Count(row => row == e.Info.Message) == 1)
                {
                    sentSinceUnlockStarted = 0;
                }
            };
            // Once the first unit's seed request and flow control are answered, one seed byte is
            // changed, so the key made from it does not fit.
            flashHandler.OnCANMessageTransmitted += (sender, e) =>
            {
                if (sentSinceUnlockStarted >= 0 && ++sentSinceUnlockStarted == 2)
                {
                    // _aesSeedKey is static, so flipping its first raw byte reaches the key
                    // computed for the running unit.
                    FlashHandler._aesSeedKey.mcuRawData[0] ^= 0xFF;
                    // Back to -1 so only one seed is altered and the second unit unlocks normally.
                    sentSinceUnlockStarted = -1;
                }
            };

            FlashUntilAdminModeIsOff(flashHandler, viewModel);

            Assert.Equal(("Red", 0, 1), (viewModel.MuxDevices[0].FlashingStatus, viewModel.MuxDevices[0].SuccessCounter, viewModel.MuxDevices[0].FailCounter));
            Assert.Equal(("Green", 1, 0), (viewModel.MuxDevices[1].FlashingStatus, viewModel.MuxDevices[1].SuccessCounter, viewModel.MuxDevices[1].FailCounter));
            // Just one ECU Unlocked row, the second unit's; the refused first unit never reports
            // it.
            Assert.Single(rows, "ECU Unlocked");
        }

        /// <summary>
        /// Two ready units on the PCAN stand-in, joined as the start joins them.
        /// </summary>
        private static FlashHandler NewFlashHandler(ViewModel viewModel)
        {
            // Request and response identifiers 0x7E2/0x7EA and 0x7E3/0x7EB.
            viewModel.MuxDevices.Add(new MuxDevice { Address = 1, RequestId = 0x7E2, ResponseId = 0x7EA, IsReady = true });
            viewModel.MuxDevices.Add(new MuxDevice { Address = 2, RequestId = 0x7E3, ResponseId = 0x7EB, IsReady = true });
            viewModel.IsPcanSelected = true;
            FlashHandler flashHandler = new FlashHandler(new CanHandler(), viewModel);
            flashHandler.SetCanDevice(CanDevice.PCAN);
            flashHandler.SetComportName("51");
            flashHandler.SetCanBaudrate("500K");
            flashHandler.canPhyAddress = 0x7DF;
            // Both images must parse before any run starts.
            Assert.True(flashHandler.ParseFile(Samples.Application) && flashHandler.ParseFile(Samples.Driver));
            return flashHandler;
        }

        private static void FlashUntilAdminModeIsOff(FlashHandler flashHandler, ViewModel viewModel)
        {
            // Added on every call; the AutoResetEvent lets each finished upload release exactly
            // one wait.
            AutoResetEvent uploadFinished = new AutoResetEvent(false);
            flashHandler.OnUploadFinished += (sender, e) => uploadFinished.Set();
            flashHandler.StartFlash();
            // Waits at least once, then once more per round while admin mode stays on; in the
            // admin-mode test the counting handler was added before this one, so
            // IsAdminModeEnabled is already updated when the wait returns.
            do
            {
                Assert.True(uploadFinished.WaitOne(60000));
            }
            while (viewModel.IsAdminModeEnabled);
            flashHandler.StopFlash();
        }
    }
}
