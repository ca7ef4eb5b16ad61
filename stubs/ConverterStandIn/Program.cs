// Stand-in for the two USB-CAN converters (a device): opens a pseudo-terminal, prints the path of
// its serial device on the first line and serves the stand-in ECUs of StandInEcu.cs on it, in the
// text protocol of talreTorConverterStringDriver or the binary one of talreTorConverterDriver,
// until it is stopped.
using StandIn;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ConverterStandIn
{
    public static class Program
    {
        private const int O_RDWR = 0x2, O_NOCTTY = 0x100, TCSANOW = 0, EIO = 5;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);

        private static int _master;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly List<byte> Received = new List<byte>();

        public static int Main(string[] args)
        {
            bool text = args.Length == 1 && args[0] == "text";
            if (!text && !(args.Length == 1 && args[0] == "binary"))
            {
                Console.Error.WriteLine("usage: ConverterStandIn text|binary");
                return 2;
            }
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                Console.Error.WriteLine("no pseudo-terminal: errno " + Marshal.GetLastPInvokeError());
                return 1;
            }
            // A raw terminal (termios is at most 64 bytes), put back whenever the program on the
            // other side has closed the port, so that it can open it again.
            byte[] settings = new byte[64];
            tcgetattr(_master, settings);
            cfmakeraw(settings);
            tcsetattr(_master, TCSANOW, settings);
            Console.WriteLine(Marshal.PtrToStringAnsi(ptsname(_master)));

            StandInBus bus = new StandInBus(text ? SendText : SendBinary);
            byte[] buffer = new byte[4096];
            while (true)
            {
                nint count = read(_master, buffer, buffer.Length);
                if (count > 0)
                {
                    Received.AddRange(buffer.Take((int)count));
                    if (text)
                    {
                        ServeText(bus);
                    }
                    else
                    {
                        ServeBinary(bus);
                    }
                }
                else if (count == 0 || Marshal.GetLastPInvokeError() == EIO)
                {
                    // Nobody has the port open.
                    tcsetattr(_master, TCSANOW, settings);
                    Received.Clear();
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Text frames: &lt;T,CAN1,id,S|E,D,dlc,data&gt; goes to the units, &lt;C,CAN1,rate&gt; is
        /// echoed back.
        /// </summary>
        private static void ServeText(StandInBus bus)
        {
            string pending = Encoding.ASCII.GetString(Received.ToArray());
            int end;
            while ((end = pending.IndexOf('>')) >= 0)
            {
                string frame = pending.Substring(0, end + 1);
                pending = pending.Substring(end + 1);
                int start = frame.LastIndexOf('<');
                if (start < 0)
                {
                    continue;
                }
                frame = frame.Substring(start);
                string[] fields = frame.Trim('<', '>').Split(',');
                if (fields[0] == "C")
                {
                    Write(Encoding.ASCII.GetBytes(frame));
                }
                else if (fields[0] == "T" && fields.Length == 7)
                {
                    bus.Receive(uint.Parse(fields[2], NumberStyles.HexNumber), Convert.FromHexString(fields[6]).Take(int.Parse(fields[5])).ToArray());
                }
            }
            Received.Clear();
            Received.AddRange(Encoding.ASCII.GetBytes(pending));
        }

        private static void SendText(uint id, byte[] data)
        {
            Write(Encoding.ASCII.GetBytes(string.Format("<R,{0:X},{1},{2}>", id, data.Length, Convert.ToHexString(data))));
        }

        /// <summary>
        /// Binary packets start with 0x57: 64-byte channel commands (length byte 0x0A) are taken
        /// and dropped, 23-byte send packets (id big-endian at 2, dlc at 10, data from 11) go to
        /// the units.
        /// </summary>
        private static void ServeBinary(StandInBus bus)
        {
            while (Received.Count > 1)
            {
                if (Received[0] != 0x57)
                {
                    Received.RemoveAt(0);
                    continue;
                }
                int length = Received[1] == 0x0A ? 64 : 23;
                if (Received.Count < length)
                {
                    return;
                }
                byte[] packet = Received.Take(length).ToArray();
                Received.RemoveRange(0, length);
                if (length == 23)
                {
                    uint id = (uint)(packet[2] << 24 | packet[3] << 16 | packet[4] << 8 | packet[5]);
                    bus.Receive(id, packet.Skip(11).Take(packet[10]).ToArray());
                }
            }
        }

        /// <summary>
        /// 0x58, kind (30 + dlc standard, 50 + dlc extended), id big-endian (2 or 4 bytes), a
        /// 4-byte time stamp, the data, and the XOR of every byte from kind to the last data byte.
        /// </summary>
        private static void SendBinary(uint id, byte[] data)
        {
            bool extended = id > 0x7FF;
            List<byte> packet = new List<byte> { 0x58, (byte)((extended ? 50 : 30) + data.Length) };
            packet.AddRange(BitConverter.GetBytes(id).Reverse().Skip(extended ? 0 : 2));
            packet.AddRange(BitConverter.GetBytes((uint)Clock.ElapsedMilliseconds).Reverse());
            packet.AddRange(data);
            packet.Add(packet.Skip(1).Aggregate((byte)0, (xor, b) => (byte)(xor ^ b)));
            Write(packet.ToArray());
        }

        private static void Write(byte[] bytes)
        {
            write(_master, bytes, bytes.Length);
        }
    }
}
