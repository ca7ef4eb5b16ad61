// Stand-in for Peak.Can.Basic, the PCAN-Basic API, which no registry here serves and which drives
// a device: only the types, values and calls that PcanDriver uses. Behind it is a stand-in bus per
// channel with the stand-in ECUs of StandInEcu.cs on it. The values are this stand-in's own.
using Microsoft.Win32.SafeHandles;
using StandIn;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Peak.Can.Basic
{
    [Flags]
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0,
        PCAN_ERROR_BUSLIGHT = 1 << 0,
        PCAN_ERROR_BUSHEAVY = 1 << 1,
        PCAN_ERROR_BUSOFF = 1 << 2,
        PCAN_ERROR_QRCVEMPTY = 1 << 3,
        PCAN_ERROR_ILLHW = 1 << 4,
        PCAN_ERROR_ILLOPERATION = 1 << 5,
        PCAN_ERROR_INITIALIZE = 1 << 6
    }

    public enum TPCANBaudrate
    {
        PCAN_BAUD_5K, PCAN_BAUD_10K, PCAN_BAUD_33K, PCAN_BAUD_47K, PCAN_BAUD_50K, PCAN_BAUD_83K,
        PCAN_BAUD_95K, PCAN_BAUD_100K, PCAN_BAUD_125K, PCAN_BAUD_250K, PCAN_BAUD_500K,
        PCAN_BAUD_800K, PCAN_BAUD_1M
    }

    public enum TPCANType
    {
        PCAN_TYPE_ISA
    }

    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD = 0,
        PCAN_MESSAGE_EXTENDED = 1
    }

    public enum TPCANParameter
    {
        PCAN_RECEIVE_EVENT
    }

    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public struct TPCANTimestamp
    {
        public uint millis;
        public ushort millis_overflow;
        public ushort micros;
    }

    public static class PCANBasic
    {
        /// <summary>
        /// One channel: its units, the frames they sent that wait for Read, and the receive event.
        /// </summary>
        private class Channel
        {
            public bool Initialized;
            public StandInBus Bus;
            public readonly Queue<(TPCANMsg, TPCANTimestamp)> Received = new Queue<(TPCANMsg, TPCANTimestamp)>();
            public readonly Stopwatch Clock = Stopwatch.StartNew();
            public uint ReceiveEventHandle;
            public EventWaitHandle ReceiveEvent;
        }

        private static readonly Dictionary<ushort, Channel> Channels = new Dictionary<ushort, Channel>();

        /// <summary>
        /// The baudrate goes unused here, unlike PCAN-Basic, where it sets the channel's bit rate;
        /// hwType, ioPort and interrupt go unused, as in PCAN-Basic for plug-and-play hardware.
        /// </summary>
        public static TPCANStatus Initialize(ushort channel, TPCANBaudrate baudrate, TPCANType hwType, uint ioPort, ushort interrupt)
        {
            lock (Channels)
            {
                if (!Channels.TryGetValue(channel, out Channel state))
                {
                    state = new Channel();
                    state.Bus = new StandInBus((id, data) => Queue(state, id, data));
                    Channels[channel] = state;
                }
                if (state.Initialized)
                {
                    return TPCANStatus.PCAN_ERROR_INITIALIZE;
                }
                state.Initialized = true;
                state.Received.Clear();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Uninitialize(ushort channel)
        {
            lock (Channels)
            {
                if (!Channels.TryGetValue(channel, out Channel state) || !state.Initialized)
                {
                    return TPCANStatus.PCAN_ERROR_INITIALIZE;
                }
                state.Initialized = false;
                state.Received.Clear();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        /// <summary>
        /// Hands the frame to the units on the channel; their answers queue up for Read.
        /// </summary>
        public static TPCANStatus Write(ushort channel, ref TPCANMsg message)
        {
            lock (Channels)
            {
                if (!Channels.TryGetValue(channel, out Channel state) || !state.Initialized)
                {
                    return TPCANStatus.PCAN_ERROR_INITIALIZE;
                }
                // MSGTYPE is ignored here, unlike PCAN-Basic, which sends the identifier as
                // standard or extended by it.
                state.Bus.Receive(message.ID, message.DATA.Take(message.LEN).ToArray());
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus Read(ushort channel, out TPCANMsg message, out TPCANTimestamp timestamp)
        {
            message = new TPCANMsg { DATA = new byte[8] };
            timestamp = new TPCANTimestamp();
            lock (Channels)
            {
                if (!Channels.TryGetValue(channel, out Channel state) || !state.Initialized)
                {
                    return TPCANStatus.PCAN_ERROR_INITIALIZE;
                }
                if (state.Received.Count == 0)
                {
                    return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
                }
                (message, timestamp) = state.Received.Dequeue();
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        /// <summary>
        /// PCAN_RECEIVE_EVENT takes the number of an event handle, which is signalled whenever
        /// frames wait to be read.
        /// </summary>
        public static TPCANStatus SetValue(ushort channel, TPCANParameter parameter, ref uint buffer, uint bufferLength)
        {
            lock (Channels)
            {
                if (!Channels.TryGetValue(channel, out Channel state) || !state.Initialized)
                {
                    return TPCANStatus.PCAN_ERROR_INITIALIZE;
                }
                // Any parameter is taken as PCAN_RECEIVE_EVENT here, unlike PCAN-Basic, which sets
                // whichever parameter is named.
                if (state.ReceiveEvent == null || state.ReceiveEventHandle != buffer)
                {
                    state.ReceiveEventHandle = buffer;
                    state.ReceiveEvent = new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = new SafeWaitHandle((IntPtr)buffer, false) };
                }
                if (state.Received.Count > 0)
                {
                    state.ReceiveEvent.Set();
                }
                return TPCANStatus.PCAN_ERROR_OK;
            }
        }

        public static TPCANStatus GetStatus(ushort channel)
        {
            lock (Channels)
            {
                // Only OK or PCAN_ERROR_INITIALIZE comes back here, whereas PCAN-Basic also
                // reports bus states such as bus-off.
                return Channels.TryGetValue(channel, out Channel state) && state.Initialized ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_INITIALIZE;
            }
        }

        private static void Queue(Channel state, uint id, byte[] data)
        {
            TimeSpan elapsed = state.Clock.Elapsed;
            TPCANMsg message = new TPCANMsg
            {
                ID = id,
                MSGTYPE = id > 0x7FF ? TPCANMessageType.PCAN_MESSAGE_EXTENDED : TPCANMessageType.PCAN_MESSAGE_STANDARD,
                LEN = (byte)data.Length,
                DATA = data
            };
            TPCANTimestamp timestamp = new TPCANTimestamp
            {
                millis = (uint)elapsed.TotalMilliseconds,
                micros = (ushort)(elapsed.Ticks / 10 % 1000)
            };
            state.Received.Enqueue((message, timestamp));
            state.ReceiveEvent?.Set();
        }
    }
}
