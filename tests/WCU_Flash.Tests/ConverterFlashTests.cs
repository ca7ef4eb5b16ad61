/*
 * Flashes two units through a serial converter process in its text and binary protocols, checks
 * that a port that will not open ends the run, and feeds the two converter drivers' receive paths
 * split, empty and failing frames. StartStandIn launches ConverterStandIn.dll under dotnet and
 * takes the port name from the first line it prints; every test that starts it kills it in a
 * finally block. The binary test pushes raw chunks straight into incomingComportMessageQueue, the
 * string test calls TryEnqueueReceivedMessage, and both collect received identifiers in a
 * BlockingCollection that Take reads with a 2 s limit.
 */
using priveRia.HardwareDriver;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WCU_Flash.Tests
{
    public class ConverterFlashTests
    {
        /// <summary>
        /// Runs once per protocol of the converter process, each with the adapter name that speaks
        /// it: text with TALRETOR_STRING, binary with TALRETOR.
        /// </summary>
        [Theory]
        [InlineData("text", "TALRETOR_STRING")]
        [InlineData("binary", "TALRETOR")]
        public void TwoUnitsThroughTheConverter_BothEndGreen(string protocol, string adapter)
        {
            using Process standIn = StartStandIn(protocol, out string port);
            try
            {
                (int exitCode, string output) = Samples.Run(adapter, port, "500K", "7DF", Samples.Application, Samples.Driver, "7E0:7E8", "18DA10F1:18DAF110");

                Assert.Equal(0, exitCode);
                // Rows are tab-separated as unit, status, successes, failures; here unit 1 must be
                // Green with 1 success and 0 failures.
                Assert.Contains("1\tGreen\t1\t0", output);
                Assert.Contains("2\tGreen\t1\t0", output);
            }
            finally
            {
                // Killed in finally so a failing assertion still leaves no converter process
                // running.
                standIn.Kill();
            }
        }

        [Fact]
        public void APortThatDoesNotOpen_EndsTheRunWithTheReason()
        {
            (int exitCode, string output) = Samples.Run("TALRETOR", "/dev/ttyMissing", "500K", "7DF", Samples.Application, Samples.Driver, "7E0:7E8");

            // No converter process is started and the port does not exist, so the run must end
            // with exit code 1 and the failure reason.
            Assert.Equal(1, exitCode);
            Assert.Contains("Start Communication Failed:", output);
            // The run must stop before any programming session is begun.
            Assert.DoesNotContain("Start Programming Session", output);
        }

        [Fact]
        public void BinaryDriver_JoinsAFrameSplitAfterItsMarker_AndGoesOnAfterAPacketOfLengthZero()
        {
            using Process standIn = StartStandIn("binary", out string port);
            talreTorConverterDriver driver = new talreTorConverterDriver(port, "500K", "500K", "787500");
            BlockingCollection<uint> ids = new BlockingCollection<uint>();
            // One event can carry several frames, so the handler empties the whole queue each
            // time.
            driver.OnReceiveTalreTorMessage += (sender, e) =>
            {
                while (e.TalreTorMessQueue.Count > 0)
                {
                    ids.Add(e.TalreTorMessQueue.Dequeue().id);
                }
            };
            try
            {
                // StandardFrame(0x7E9) starts with its marker 0x58, so the first chunk is a whole
                // 0x7E8 frame plus that lone marker and the second chunk is the other 16 bytes;
                // both identifiers come out in order only if the driver joins the marker with the
                // next read.
                byte[] second = StandardFrame(0x7E9);
                Enqueue(driver, StandardFrame(0x7E8).Concat(second.Take(1)).ToArray(), second.Skip(1).ToArray());
                Assert.Equal(new uint[] { 0x7E8, 0x7E9 }, new[] { Take(ids), Take(ids) });

                // A marker whose kind byte is 0, right after a 0x14.
                Enqueue(driver, new byte[] { 0x14, 0x58, 0x00 }.Concat(new byte[20]).ToArray(), StandardFrame(0x7EA));
                // The 0x14, 0x58, 0x00 bytes and the 20 zeros after them must give no frame of
                // their own, and the 0x7EA frame behind them must still be read.
                Assert.Equal(0x7EAu, Take(ids));
            }
            finally
            {
                driver.Uninitalize();
                standIn.Kill();
            }
        }

        [Fact]
        public void StringDriver_GoesOnAfterAFrameWhoseHandlingFailed()
        {
            using Process standIn = StartStandIn("text", out string port);
            talreTorConverterStringDriver driver = new talreTorConverterStringDriver(port, "500K");
            BlockingCollection<uint> ids = new BlockingCollection<uint>();
            int handled = 0;
            driver.OnReceiveTalreTorMessage += (sender, e) =>
            {
                // Each event takes one message, and the first call throws after recording its
                // identifier.
                e.TalreTorConcurrentMessQueue.TryDequeue(out TALRETORMessage message);
                ids.Add(message.id);
                if (++handled == 1)
                {
                    throw new InvalidOperationException("the first frame fails");
                }
            };
            try
            {
                // Two text frames arrive in one string; the second identifier reaches ids only if
                // the driver keeps handling frames after the handler threw on the first.
                driver.TryEnqueueReceivedMessage("<R,7E8,8,0102030405060708><R,7E9,8,0102030405060708>");

                Assert.Equal(new uint[] { 0x7E8, 0x7E9 }, new[] { Take(ids), Take(ids) });
            }
            finally
            {
                driver.Uninitalize();
                standIn.Kill();
            }
        }

        private static Process StartStandIn(string protocol, out string port)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ConverterStandIn.dll"));
            startInfo.ArgumentList.Add(protocol);
            Process standIn = Process.Start(startInfo);
            // ReadLine blocks until the process prints its first line, the port to use.
            port = standIn.StandardOutput.ReadLine();
            return standIn;
        }

        /// <summary>
        /// 0x58, kind 38 (standard, dlc 8), id, time stamp, data, and the XOR from kind to data.
        /// </summary>
        private static byte[] StandardFrame(uint id)
        {
            byte[] frame = new byte[] { 0x58, 38, (byte)(id >> 8), (byte)id, 0, 0, 0, 1, 1, 2, 3, 4, 5, 6, 7, 8, 0 };
            // XOR of bytes 1 to 15; for 0x7E8 that is 0x26 ^ 0x07 ^ 0xE8 ^ 0x01 ^ 0x08 (the XOR of
            // 1 to 8) = 0xC0.
            frame[16] = frame.Skip(1).Take(15).Aggregate((byte)0, (xor, b) => (byte)(xor ^ b));
            return frame;
        }

        /// <summary>
        /// The chunks go into the raw queue together, as two reads of the serial port.
        /// </summary>
        private static void Enqueue(talreTorConverterDriver driver, params byte[][] chunks)
        {
            // Both chunks are added while one lock on the queue's SyncRoot is held, so no other
            // holder of that lock runs between them.
            lock (((System.Collections.ICollection)driver.incomingComportMessageQueue).SyncRoot)
            {
                foreach (byte[] chunk in chunks)
                {
                    driver.incomingComportMessageQueue.Enqueue(chunk);
                }
            }
        }

        private static uint Take(BlockingCollection<uint> ids)
        {
            // TryTake waits up to 2000 ms and fails the test with this message if no identifier
            // arrives.
            Assert.True(ids.TryTake(out uint id, 2000), "no frame within 2 s");
            return id;
        }
    }
}
