using priveRia.Communication;
using priveRia.Flash;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WCU_Flash.Tests
{
    public class SecurityAccessTests
    {
        private static readonly string KeyLibrary = Path.Combine(AppContext.BaseDirectory, "EncryptSeedKey.dll");

        [Fact]
        public void KeyLibraryFromTheProgramFolder_TurnsTheSeedIntoTheKey()
        {
            byte[] seed = Enumerable.Range(0, 32).Select(i => (byte)(i * 37)).ToArray();

            byte[] key = FlashHandler._aesSeedKey.EncryptRawDataToBytes_Managed(seed, 1, "OR");

            // The stand-in rule: key[i] = (seed[i] ^ 0xA5) + i.
            Assert.Equal(seed.Select((b, i) => (byte)((b ^ 0xA5) + i)), key);
        }

        [Fact]
        public void SetDllPath_ThrowsForAMissingFile_AndLoadsTheLibraryByItsFullPath()
        {
            using AesSeedKey aesSeedKey = new AesSeedKey();

            Assert.Throws<FileNotFoundException>(() => aesSeedKey.SetDllPath(Path.Combine(AppContext.BaseDirectory, "missing.dll")));
            aesSeedKey.SetDllPath(KeyLibrary);

            Assert.Equal(new byte[] { 0xA5, 0xA6 }, aesSeedKey.EncryptRawDataToBytes_Managed(new byte[2], 1, "OR"));
        }

        [Fact]
        public void EncryptRawDataToBytes_ThrowsWhenTheLibraryRefusesTheSeed()
        {
            // A 65-byte key does not fit the 64-byte output buffer.
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => FlashHandler._aesSeedKey.EncryptRawDataToBytes_Managed(new byte[65], 1, "OR"));
            Assert.Equal("DLL error code: 1", refused.Message);
        }
    }
}
