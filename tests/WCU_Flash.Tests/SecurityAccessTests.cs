/*
 * Checks the seed-to-key library EncryptSeedKey.dll from the program folder through AesSeedKey,
 * including loading by full path and its error for a refused seed, and two IsoTpUtils helpers:
 * building a single frame and giving up when no flow control comes before cancellation.
 */
using priveRia.Communication;
using priveRia.Flash;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WCU_Flash.Flash;
using Xunit;

namespace WCU_Flash.Tests
{
    public class SecurityAccessTests
    {
        private static readonly string KeyLibrary = Path.Combine(AppContext.BaseDirectory, "EncryptSeedKey.dll");

        [Fact]
        public void KeyLibraryFromTheProgramFolder_TurnsTheSeedIntoTheKey()
        {
            // 32 seed bytes of i × 37, wrapping at 256.
            byte[] seed = Enumerable.Range(0, 32).Select(i => (byte)(i * 37)).ToArray();

            // With seed[1] = 0x25 the rule gives (0x25 ^ 0xA5) + 1 = 0x81.
            byte[] key = FlashHandler._aesSeedKey.EncryptRawDataToBytes_Managed(seed, 1, "OR");

            // The stand-in rule: key[i] = (seed[i] ^ 0xA5) + i.
            Assert.Equal(seed.Select((b, i) => (byte)((b ^ 0xA5) + i)), key);
        }

        [Fact]
        public void SetDllPath_ThrowsForAMissingFile_AndLoadsTheLibraryByItsFullPath()
        {
            using AesSeedKey aesSeedKey = new AesSeedKey();

            Assert.Throws<FileNotFoundException>(() => aesSeedKey.SetDllPath(Path.Combine(AppContext.BaseDirectory, "missing.dll")));
            // The same AesSeedKey still loads the library after the failed call.
            aesSeedKey.SetDllPath(KeyLibrary);

            // Two zero bytes give 0xA5 + 0 and 0xA5 + 1.
            Assert.Equal(new byte[] { 0xA5, 0xA6 }, aesSeedKey.EncryptRawDataToBytes_Managed(new byte[2], 1, "OR"));
        }

        [Fact]
        public void CreateIsoTpMessages_PutsSevenBytesOrLessIntoOneSingleFrame()
        {
            IsoTpCanMessage frame = Assert.Single(IsoTpUtils.CreateIsoTpMessages(0x7E0, new byte[] { 0x27, 0x02, 0xA5 }, 122));

            // 0x03 is the single-frame byte with length 3; the frame is padded with zeros to 8
            // bytes.
            Assert.Equal(new byte[] { 0x03, 0x27, 0x02, 0xA5, 0, 0, 0, 0 }, frame.Data);
        }

        [Fact]
        public async Task TransmitIsoTpMessagesAsync_StopsWhenNoFlowControlComesBeforeTheCancellation()
        {
            using CancellationTokenSource cancellation = new CancellationTokenSource(300);

            // 20 bytes need a first frame and then a flow control that nothing sends here, so the
            // 300 ms token ends the wait.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => IsoTpUtils.TransmitIsoTpMessagesAsync(0x7E0, 0x7E8, new byte[20], 122, cancellation.Token));
        }

        [Fact]
        public void EncryptRawDataToBytes_ThrowsWhenTheLibraryRefusesTheSeed()
        {
            // A 65-byte key does not fit the 64-byte output buffer.
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => FlashHandler._aesSeedKey.EncryptRawDataToBytes_Managed(new byte[65], 1, "OR"));
            // The message carries the library's error code.
            Assert.Equal("DLL error code: 1", refused.Message);
        }
    }
}
