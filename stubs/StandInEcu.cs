// Stand-in for the units (ECUs) that are flashed, used by the PCAN-Basic stand-in (PCANBasic.cs)
// and by the converter stand-in program (Converter/). Each answers the UDS requests of a flash run
// over ISO-TP as FlashProtocol and FlashHandler expect them; nothing is written to any memory.
using NullFX.CRC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace StandIn
{
    /// <summary>
    /// The units on one bus, one per physical request id, made when the first frame reaches it.
    /// send takes the id and the 8 data bytes of each frame a unit sends.
    /// </summary>
    public class StandInBus
    {
        private readonly Dictionary<uint, StandInEcu> _ecus = new Dictionary<uint, StandInEcu>();
        private readonly Action<uint, byte[]> _send;

        public StandInBus(Action<uint, byte[]> send)
        {
            _send = send;
        }

        /// <summary>
        /// 29-bit 0x18DA&lt;target&gt;&lt;source&gt; answers on 0x18DA&lt;source&gt;&lt;target&gt;,
        /// 11-bit 0x7E0..0x7E7 on id + 8. Frames to any other id are not answered.
        /// </summary>
        public void Receive(uint id, byte[] data)
        {
            uint responseId;
            if ((id & 0xFFFF0000) == 0x18DA0000)
            {
                responseId = 0x18DA0000 | (id & 0xFF) << 8 | (id >> 8 & 0xFF);
            }
            else if (id >= 0x7E0 && id <= 0x7E7)
            {
                responseId = id + 8;
            }
            else
            {
                return;
            }
            if (!_ecus.TryGetValue(id, out StandInEcu ecu))
            {
                _ecus[id] = ecu = new StandInEcu(id, responseId, _send);
            }
            ecu.Receive(data);
        }
    }

    public class StandInEcu
    {
        private readonly uint _requestId;
        private readonly uint _responseId;
        private readonly Action<uint, byte[]> _send;

        private List<byte> _request;
        private int _requestLength;
        private int _nextSequence;
        private byte[] _answerRest;

        private byte[] _seed;
        private bool _unlocked;
        private bool _downloading;
        private byte _blockCounter;
        private uint _downloadStart;
        private readonly List<byte> _downloaded = new List<byte>();

        public StandInEcu(uint requestId, uint responseId, Action<uint, byte[]> send)
        {
            _requestId = requestId;
            _responseId = responseId;
            _send = send;
        }

        /// <summary>
        /// The stand-in rule of the stand-in key library (EncryptSeedKey.c).
        /// </summary>
        public static byte[] KeyOf(byte[] seed)
        {
            return seed.Select((b, i) => (byte)((b ^ 0xA5) + i)).ToArray();
        }

        /// <summary>
        /// ISO-TP reception: single, first (answered with flow control) and consecutive frames; a
        /// flow control releases the rest of a long answer.
        /// </summary>
        public void Receive(byte[] frame)
        {
            switch (frame[0] >> 4)
            {
                case 0:
                    Answer(Handle(frame.Skip(1).Take(frame[0] & 0x0F).ToArray()));
                    break;
                case 1:
                    _requestLength = (frame[0] & 0x0F) << 8 | frame[1];
                    _request = frame.Skip(2).Take(_requestLength).ToList();
                    _nextSequence = 1;
                    if (_request.Count < _requestLength)
                    {
                        SendFrame(new byte[] { 0x30, 0x00, 0x00 });
                        return;
                    }
                    CompleteRequest();
                    break;
                case 2:
                    // A frame out of sequence drops the request.
                    if (_request == null || (frame[0] & 0x0F) != _nextSequence)
                    {
                        _request = null;
                        return;
                    }
                    _nextSequence = (_nextSequence + 1) % 16;
                    _request.AddRange(frame.Skip(1).Take(_requestLength - _request.Count));
                    if (_request.Count == _requestLength)
                    {
                        CompleteRequest();
                    }
                    break;
                case 3:
                    for (int i = 0; _answerRest != null && i * 7 < _answerRest.Length; i++)
                    {
                        SendFrame(new[] { (byte)(0x20 | (i + 1) % 16) }.Concat(_answerRest.Skip(i * 7).Take(7)).ToArray());
                    }
                    _answerRest = null;
                    break;
            }
        }

        private void CompleteRequest()
        {
            byte[] request = _request.ToArray();
            _request = null;
            Answer(Handle(request));
        }

        private void Answer(byte[] answer)
        {
            if (answer == null)
            {
                return;
            }
            if (answer.Length <= 7)
            {
                SendFrame(new[] { (byte)answer.Length }.Concat(answer).ToArray());
                return;
            }
            SendFrame(new[] { (byte)(0x10 | answer.Length >> 8), (byte)answer.Length }.Concat(answer.Take(6)).ToArray());
            _answerRest = answer.Skip(6).ToArray();
        }

        /// <summary>
        /// Every frame has 8 data bytes; the rest is padded with zeros.
        /// </summary>
        private void SendFrame(byte[] data)
        {
            byte[] frame = new byte[8];
            Array.Copy(data, frame, data.Length);
            _send(_responseId, frame);
        }

        /// <summary>
        /// The UDS answer to one request, or null for none: a sub-function with bit 7 set
        /// suppresses the positive answer, and what cannot be granted gets 7F service code.
        /// </summary>
        private byte[] Handle(byte[] request)
        {
            byte service = request[0];
            byte subFunction = request.Length > 1 ? request[1] : (byte)0;
            bool suppress = (subFunction & 0x80) != 0;
            switch (service)
            {
                case 0x10:
                    Reset();
                    return suppress ? null : new byte[] { 0x50, subFunction, 0x00, 0x32, 0x01, 0xF4 };
                case 0x11:
                    Reset();
                    return suppress ? null : new byte[] { 0x51, subFunction };
                case 0x28:
                    return suppress ? null : new byte[] { 0x68, subFunction };
                case 0x85:
                    return suppress ? null : new byte[] { 0xC5, subFunction };
                case 0x27:
                    return SecurityAccess(request);
            }
            if (!_unlocked)
            {
                return Negative(service, 0x33);
            }
            switch (service)
            {
                case 0x31:
                    return RoutineControl(request);
                case 0x34:
                    _downloading = true;
                    _blockCounter = 1;
                    if (_downloaded.Count == 0)
                    {
                        _downloadStart = ReadUInt32(request, 3);
                    }
                    return new byte[] { 0x74, 0x10, 0x80 };
                case 0x36:
                    if (!_downloading || subFunction != _blockCounter)
                    {
                        return Negative(service, 0x24);
                    }
                    _downloaded.AddRange(request.Skip(2));
                    _blockCounter++;
                    return new byte[] { 0x76, subFunction, 0x00, 0x00 };
                case 0x37:
                    if (!_downloading)
                    {
                        return Negative(service, 0x24);
                    }
                    _downloading = false;
                    return new byte[] { 0x77 };
            }
            return Negative(service, 0x11);
        }

        /// <summary>
        /// A session change or a reset locks the unit and forgets an unfinished download.
        /// </summary>
        private void Reset()
        {
            _unlocked = false;
            _downloading = false;
            _downloaded.Clear();
        }

        private byte[] SecurityAccess(byte[] request)
        {
            if (request[1] == 0x01)
            {
                _unlocked = false;
                _seed = RandomNumberGenerator.GetBytes(32);
                return new byte[] { 0x67, 0x01 }.Concat(_seed).ToArray();
            }
            bool fits = request[1] == 0x02 && _seed != null && request.Skip(2).SequenceEqual(KeyOf(_seed));
            _seed = null;
            _unlocked = fits;
            return fits ? new byte[] { 0x67, 0x02 } : Negative(0x27, 0x35);
        }

        private byte[] RoutineControl(byte[] request)
        {
            int routine = request[2] << 8 | request[3];
            if (routine == 0xFF00)
            {
                return new byte[] { 0x71, 0x01, 0xFF, 0x00, 0x00 };
            }
            if (routine == 0xFF01)
            {
                return new byte[] { 0x71, 0x01, 0xFF, 0x01, 0x00 };
            }
            if (routine == 0x0304 && request[5] == 0x02)
            {
                return new byte[] { 0x71, 0x01, 0x03, 0x04, 0x00 };
            }
            if (routine == 0x0304 && request[5] == 0x01)
            {
                // 31 01 03 04 01 01 00 00 <crc low> <crc high> over the data downloaded since the
                // last checksum request. A mismatch locks the unit, so it grants nothing more.
                ushort crc = Crc16.ComputeChecksum(Crc16Algorithm.Dnp, _downloaded.ToArray());
                bool matched = request[8] == (byte)crc && request[9] == (byte)(crc >> 8);
                Console.WriteLine("ECU {0:X}: checksum of {1} bytes from 0x{2:X8} {3}", _requestId, _downloaded.Count, _downloadStart, matched ? "matched" : "did not match");
                _downloaded.Clear();
                _unlocked = matched;
                return new byte[] { 0x71, 0x01, 0x03, 0x04, (byte)(matched ? 0x00 : 0x01) };
            }
            return Negative(0x31, 0x31);
        }

        private static byte[] Negative(byte service, byte code)
        {
            return new byte[] { 0x7F, service, code };
        }

        private static uint ReadUInt32(byte[] bytes, int index)
        {
            return (uint)(bytes[index] << 24 | bytes[index + 1] << 16 | bytes[index + 2] << 8 | bytes[index + 3]);
        }
    }
}
