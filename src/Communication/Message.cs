using priveRia.HardwareDriver;

namespace priveRia.Communication
{
    /// <summary>
    /// A frame to send, whether a reply must be awaited, and the frame expected back.
    /// </summary>
    public class Message
    {
        public TALRETORMessage TransmitMessage { get; set; }
        public TransmitType TransmitType { get; set; }
        public TALRETORMessage ResponseMessage { get; set; }

        public Message(TALRETORMessage transmitMessage, TransmitType transmitType, TALRETORMessage responseMessage)
        {
            TransmitMessage = transmitMessage;
            TransmitType = transmitType;
            ResponseMessage = responseMessage;
        }
    }
}
