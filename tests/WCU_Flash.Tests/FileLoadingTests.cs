/*
 * Checks FlashHandler.ParseFile on the sample application and driver images, on altered copies
 * written to temporary files and on an unsupported extension, looking at the parsed segments,
 * packages and checksums and at the negative rows raised through OnProgrammingInfoUpdated. The
 * last test runs the program with too few arguments and with a .bin application file and checks
 * the exit codes and messages.
 */
using priveRia.Communication;
using priveRia.Flash;
using priveRia.Model;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace WCU_Flash.Tests
{
    public class FileLoadingTests
    {
        [Fact]
        public void ParseFile_LoadsTheApplicationAndTheDriverImage()
        {
            // Parsing succeeds here with no CAN device chosen.
            FlashHandler flashHandler = new FlashHandler(new CanHandler(), new ViewModel());

            Assert.True(flashHandler.ParseFile(Samples.Application));
            Assert.True(flashHandler.ParseFile(Samples.Driver));

            // Two S2 segments with a gap; 1200 bytes make a full 1024-byte package and the rest.
            Assert.Equal(new[] { "010000", "020000" }, flashHandler.srecFile.Segments.Select(segment => segment.StartAddress));
            // DataLength counts bytes: 1200 in the first segment, 64 in the second.
            Assert.Equal(new[] { 1200, 64 }, flashHandler.srecFile.Segments.Select(segment => segment.DataLength));
            // Package lengths count hex characters, two per byte: 1024 bytes give 2048 and the
            // remaining 176 bytes give 352.
            Assert.Equal(new[] { 2048, 352 }, flashHandler.srecFile.Segments[0].Packages.Select(package => package.Length));
            Assert.Equal("030000FC", flashHandler.srecFile.KeyString);
            // CRC-16/DNP 0x827A and 0xBE84, low byte first.
            Assert.Equal("7A82", flashHandler.srecFile.Checksum);
            // The driver image forms one segment at 0000 holding 192 bytes.
            Assert.Equal("0000", flashHandler.driverFile.Segments.Single().StartAddress);
            Assert.Equal(192, flashHandler.driverFile.Segments.Single().DataLength);
            // The driver checksum is expected in lower case, the application's in upper case.
            Assert.Equal("84be", flashHandler.driverFile.Checksum);
        }

        [Fact]
        public void ParseFile_KeepsSegmentAddressRecordsOfTheDriverImageOutOfItsData()
        {
            FlashHandler flashHandler = new FlashHandler(new CanHandler(), new ViewModel());
            string withSegmentRecords = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".hex");
            // An extended segment address (02) and a start segment address (03) record.
            File.WriteAllLines(withSegmentRecords, new[] { ":020000021000EC", ":0400000300001000E9" }.Concat(File.ReadAllLines(Samples.Driver)));

            try
            {
                Assert.True(flashHandler.ParseFile(withSegmentRecords));
            }
            finally
            {
                File.Delete(withSegmentRecords);
            }

            // Same length and checksum as the unaltered driver image, so the 02 and 03 records add
            // no bytes.
            Assert.Equal(192, flashHandler.driverFile.Segments.Single().DataLength);
            Assert.Equal("84be", flashHandler.driverFile.Checksum);
        }

        [Fact]
        public void ParseFile_RefusesABrokenImageWithANegativeRow()
        {
            FlashHandler flashHandler = new FlashHandler(new CanHandler(), new ViewModel());
            List<ProgrammingInfo> rows = new List<ProgrammingInfo>();
            flashHandler.OnProgrammingInfoUpdated += (sender, e) => rows.Add(e.Info);
            string withoutS9 = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".srec");
            // The copy lacks its S9 lines, the S-record termination records.
            File.WriteAllLines(withoutS9, File.ReadAllLines(Samples.Application).Where(line => !line.StartsWith("S9")));

            try
            {
                Assert.False(flashHandler.ParseFile(withoutS9));
                // This relative path must be refused with the driver image error row.
                Assert.False(flashHandler.ParseFile(Path.Combine("Samples", "driver.hex")));
                Assert.False(flashHandler.ParseFile(Path.ChangeExtension(Samples.Driver, ".bin")));
            }
            finally
            {
                File.Delete(withoutS9);
            }

            // One negative row per refused call, in call order.
            Assert.Equal(new[] { "SREC FILE ERROR, check format/signature", "DRIVER.HEX FILE ERROR, check driver.hex file!", "Unsupported file type: .bin" }, rows.Select(row => row.Message));
            Assert.All(rows, row => Assert.Equal(DiagnosticMessageState.Negative, row.MessageState));
        }

        [Fact]
        public void Run_EndsWithUsageForWrongArguments_AndWithOneForAFileOfAnotherType()
        {
            (int exitCode, string output) = Samples.Run("PCAN", "51", "500K");
            // Three arguments are too few: exit code 2 and the usage text.
            Assert.Equal(2, exitCode);
            Assert.StartsWith("WCU_Flash [--admin] <adapter>", output);

            (exitCode, output) = Samples.Run("PCAN", "51", "500K", "7DF", Path.ChangeExtension(Samples.Application, ".bin"), Samples.Driver, "7E0:7E8");
            // With full arguments but a .bin application file, the run ends with exit code 1 and
            // the type message.
            Assert.Equal(1, exitCode);
            Assert.Contains("Unsupported file type: .bin", output);
        }
    }
}
