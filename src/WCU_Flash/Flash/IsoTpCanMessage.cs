/*
 * Splits a payload into 8-byte ISO-TP frames (single, first and consecutive) and puts them on one
 * static queue that the whole class shares. TransmitIsoTpMessagesAsync builds the frames with
 * CreateIsoTpMessages and enqueues them in order. After the first frame, it polls that same queue
 * for a flow-control frame on the response ID before enqueueing the consecutive frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using vxlapi_NET;

namespace WCU_Flash.Flash
{
    /// <summary>
    /// One ISO-TP frame: the CAN ID it belongs to, its raw 8-byte payload with the PCI in the first
    /// bytes, and its kind.
    /// </summary>
    public class IsoTpCanMessage
    {
        public uint CanId { get; set; }
        public byte[] Data { get; set; }
        public IsoTpFrameType FrameType { get; set; }

        public IsoTpCanMessage(uint canId, byte[] data, IsoTpFrameType frameType)
        {
            CanId = canId;
            Data = data;
            FrameType = frameType;
        }
    }

    /// <summary>
    /// Frame building and a queue-based send and receive, all static, sharing messageQueue.
    /// </summary>
    public static class IsoTpUtils
    {
        /// <summary>
        /// Payload room per frame: 8 bytes less the 1-byte PCI, or the 2-byte PCI for the first
        /// frame.
        /// </summary>
        private const int MaxSingleFrameDataLength = 7;
        private const int MaxFirstFrameDataLength = 6;
        private const int MaxConsecutiveFrameDataLength = 7;

        public static List<IsoTpCanMessage> CreateIsoTpMessages(uint requestId, byte[] data, int maxTpMessageLength)
        {
            List<IsoTpCanMessage> canMessages = new List<IsoTpCanMessage>();
            int dataLength = data.Length;
            int remainingLength = dataLength;
            int dataIndex = 0;
            int sequenceNumber = 1;

            // Seven bytes or less fit a single frame: its PCI is the length, the data follows.
            if (dataLength > 0 && dataLength <= MaxSingleFrameDataLength)
            {
                // New arrays are zeroed, so bytes after the data are padded with 0x00.
                byte[] singleFrameData = new byte[8];
                singleFrameData[0] = (byte)dataLength;
                Array.Copy(data, 0, singleFrameData, 1, dataLength);
                canMessages.Add(new IsoTpCanMessage(requestId, singleFrameData, IsoTpFrameType.SingleFrame));
                return canMessages;
            }

            while (remainingLength > 0)
            {
                // Only the first pass has dataIndex 0, so exactly one first frame is built; an
                // empty payload yields no frames.
                if (dataIndex == 0)
                {
                    // First Frame
                    int dataLengthToCopy = Math.Min(MaxFirstFrameDataLength, remainingLength);
                    byte[] firstFrameData = new byte[8];

                    // The total length goes into 12 bits, split over two bytes; for example, 300
                    // (0x12C) gives 0x11 then 0x2C.
                    firstFrameData[0] = (byte)(0x10 | ((dataLength >> 8) & 0xF));
                    firstFrameData[1] = (byte)(dataLength & 0xFF);
                    Array.Copy(data, dataIndex, firstFrameData, 2, dataLengthToCopy);

                    canMessages.Add(new IsoTpCanMessage(requestId, firstFrameData, IsoTpFrameType.FirstFrame));
                    remainingLength -= dataLengthToCopy;
                    dataIndex += dataLengthToCopy;
                }
                else
                {
                    // Consecutive Frames
                    int dataLengthToCopy = Math.Min(MaxConsecutiveFrameDataLength, remainingLength);
                    byte[] consecutiveFrameData = new byte[8];

                    // The PCI is 0x2 in the high nibble plus the sequence number. For 20 bytes,
                    // the first frame takes 6 bytes, then 0x21 and 0x22 each take 7.
                    consecutiveFrameData[0] = (byte)(0x20 | (sequenceNumber & 0xF));
                    Array.Copy(data, dataIndex, consecutiveFrameData, 1, dataLengthToCopy);

                    canMessages.Add(new IsoTpCanMessage(requestId, consecutiveFrameData, IsoTpFrameType.ConsecutiveFrame));
                    remainingLength -= dataLengthToCopy;
                    dataIndex += dataLengthToCopy;
                    // The numbers run 1 through 15, then wrap to 0.
                    sequenceNumber = (sequenceNumber + 1) % 16;
                }
            }

            return canMessages;
        }

        /// <summary>
        /// Cancellation during the flow-control wait surfaces as OperationCanceledException, and
        /// the remaining frames are not enqueued.
        /// </summary>
        public static async Task TransmitIsoTpMessagesAsync(uint requestId, uint responseId, byte[] data, int maxTpMessageLength, CancellationToken cancellationToken)
        {
            List<IsoTpCanMessage> isoTpMessages = CreateIsoTpMessages(requestId, data, maxTpMessageLength);

            foreach (IsoTpCanMessage message in isoTpMessages)
            {
                TransmitMessage(message);

                // The first frame waits for a reply whose first byte is 0x30 before the
                // consecutive frames are queued. A cancelled wait ends the transfer.
                if (message.FrameType == IsoTpFrameType.FirstFrame)
                {
                    await ReceiveFlowControlMessageAsync(responseId, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Sending here only appends to the shared queue.
        /// </summary>
        private static void TransmitMessage(IsoTpCanMessage message)
        {
            messageQueue.Enqueue(message);
        }

        private static async Task<IsoTpCanMessage> ReceiveFlowControlMessageAsync(uint responseId, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The delay ignores the token, so cancellation is seen up to 100 ms late.
                await Task.Delay(100);

                if (messageQueue.Any())
                {
                    // Only one message is taken per poll. A message with another ID, or a first
                    // byte other than 0x30, is removed and dropped.
                    IsoTpCanMessage message = messageQueue.Dequeue();
                    if (message.CanId == responseId && message.Data.Length > 0 && message.Data[0] == 0x30)
                    {
                        return message;
                    }
                }
            }

            // Cancellation returns null; the caller then stops with the cancellation.
            return null;
        }

        /// <summary>
        /// Static, so every caller shares this one queue for outgoing frames and for the
        /// flow-control wait.
        /// </summary>
        private static Queue<IsoTpCanMessage> messageQueue = new Queue<IsoTpCanMessage>();
    }
}
