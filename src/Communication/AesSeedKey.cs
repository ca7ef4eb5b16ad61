/*
 * Loads a native library at run time, binds its GenerateKeyEx export to a Cdecl delegate, and uses
 * it to turn a seed byte array into a key. The constructor loads the library from the application
 * base directory when the file exists, and SetDllPath swaps in another file. The library handle
 * and the delegate are shared state that FreeDll always clears together. After Dispose or
 * finalization, a key request throws InvalidOperationException until SetDllPath loads a library
 * again.
 */
using System;
using System.Runtime.InteropServices;

namespace priveRia.Communication
{
    public class AesSeedKey : IDisposable
    {
        #region DLL Import

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        #endregion

        #region Constants
        /// <summary>
        /// Resolved against AppDomain.CurrentDomain.BaseDirectory by the constructor, not against
        /// the current working directory.
        /// </summary>
        private const string DllName = "EncryptSeedKey.dll";
        #endregion

        #region Fields
        private IntPtr dllHandle = IntPtr.Zero;
        private GenerateKeyExDelegate generateFunc = null;

        public byte[] mcuRawData = new byte[32];
        #endregion

        #region Ctor
        /// <summary>
        /// Loading is optional here. If the file is missing the instance is still created with
        /// generateFunc null, and the first key request throws.
        /// </summary>
        public AesSeedKey()
        {
            string localPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DllName);
            if (System.IO.File.Exists(localPath))
            {
                LoadDll(localPath);
            }
        }
        #endregion

        #region Public Method
        public void SetDllPath(string fullPath)
        {
            if (!System.IO.File.Exists(fullPath))
                throw new System.IO.FileNotFoundException("Dll not found.", fullPath);

            // The old library is released before the new one is loaded, so a failing LoadDll
            // leaves the instance with no usable function rather than the previous one.
            FreeDll();
            LoadDll(fullPath);
        }
        #endregion

        #region Private Method
        private void LoadDll(string path)
        {
            // LoadLibrary
            dllHandle = LoadLibrary(path);
            if (dllHandle == IntPtr.Zero)
                throw new Exception("DLL could not be loaded: " + path);

            // Function address
            IntPtr fnPtr = GetProcAddress(dllHandle, "GenerateKeyEx");
            // A failure here leaves dllHandle set while generateFunc stays null; FreeDll still
            // releases that handle later.
            if (fnPtr == IntPtr.Zero)
                throw new Exception("Function not found: GenerateKeyEx");

            // Casting to delegate
            generateFunc = Marshal.GetDelegateForFunctionPointer<GenerateKeyExDelegate>(fnPtr);
        }

        /// <summary>
        /// The native call writes into a fixed 64-byte buffer and reports how many bytes it used,
        /// and only that prefix is returned. For example, a reported length of 16 yields a 16-byte
        /// copy of the front of the buffer. Any nonzero return code becomes an exception carrying
        /// that code.
        /// </summary>
        public byte[] EncryptRawDataToBytes_Managed(byte[] seed, uint securityLevel, string variant)
        {
            if (generateFunc == null)
                throw new InvalidOperationException("DLL not loaded or function not found");
            if (seed == null) throw new ArgumentNullException(nameof(seed));

            byte[] outputBuffer = new byte[64];
            uint actualKeyLength;

            uint result = generateFunc(
                seed,
                (uint)seed.Length,
                securityLevel,
                variant,
                outputBuffer,
                (uint)outputBuffer.Length,
                out actualKeyLength
            );

            if (result != 0)
                throw new InvalidOperationException($"DLL error code: {result}");

            // Copy actual key length
            byte[] key = new byte[actualKeyLength];
            Array.Copy(outputBuffer, key, actualKeyLength);
            return key;
        }


        private void FreeDll()
        {
            // The guard makes repeated calls harmless, for example SetDllPath on an instance whose
            // constructor found no file.
            if (dllHandle != IntPtr.Zero)
            {
                FreeLibrary(dllHandle);
                dllHandle = IntPtr.Zero;
                generateFunc = null;
            }
        }
        #endregion

        #region Dispose Pattern
        public void Dispose()
        {
            FreeDll();
            // Suppressing the finalizer prevents a second FreeDll after explicit disposal.
            GC.SuppressFinalize(this);
        }

        ~AesSeedKey()
        {
            FreeDll();
        }
        #endregion

        #region Gerate Delegate
        /// <summary>
        /// Must match the native GenerateKeyEx signature and calling convention. The out parameter
        /// supplies the length that EncryptRawDataToBytes_Managed copies.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint GenerateKeyExDelegate(
            byte[] ipSeedArray,
            uint iSeedArraySize,
            uint iSecurityLevel,
            string ipVariant,
            byte[] iopKeyArray,
            uint iMaxKeyArraySize,
            out uint oActualKeyArraySize
        );
        #endregion
    }
}
