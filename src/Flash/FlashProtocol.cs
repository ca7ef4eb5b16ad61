/*
 * Builds fixed request and response pairs. Each method wraps a request frame addressed to reqId
 * and the frame expected on responseId in a Message, with a TransmitType saying whether a reply is
 * required. Every payload is a constant hex string, so none of these methods inserts variable data
 * such as seed bytes or file content. They share no state, and the order in which they are sent is
 * decided by their caller.
 */
using priveRia.Communication;
using priveRia.Utils;


namespace priveRia.Flash
{
    public static class FlashProtocol
    {
        #region Variables

        public static int MaxLastPackageSize { get; set; } = 1024;
        /// <summary>
        /// Equals PACKAGE_SIZE in AbstractFile, and the last-package limit is two less.
        /// </summary>
        public static int MaxPackageSize { get; set; } = 1026;

        #endregion

        #region Public Methods

        public static Message GetEcuReset(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "021181"),
                TransmitType.ResponseNotNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "0251810000000000")
                );
        }

        /// <summary>
        /// Unlike GetInitiateProgrammingSession, which builds a different request and marks its
        /// reply as required, this message is ResponseNotNecessary.
        /// </summary>
        public static Message GetProgrammingSession(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "021083"),
                TransmitType.ResponseNotNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "025083")
                );
        }

        public static Message GetControlDtcOff(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "028582"),
                TransmitType.ResponseNotNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "02C582")
                );
        }

        public static Message GetDisableRxTx(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "03288303"),
                TransmitType.ResponseNotNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "026883")
                );
        }

        public static Message GetInitiateProgrammingSession(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "021002"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "065002003201F4")
                );
        }

        /// <summary>
        /// The seed reply is the first frame of a multi-frame answer. GetFlowControlOfRequestSeed
        /// must be sent next so the unit releases the remaining frames; it waits for the last one.
        /// </summary>
        public static Message GetRequestSeed(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "022701"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "10226701")
                );
        }

        /// <summary>
        /// Expects exactly the same response frame as GetRequestSeed.
        /// </summary>
        public static Message GetFlowControlOfRequestSeed(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "300A0A"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "10226701")
                );
        }

        /// <summary>
        /// GetRequestDownload, GetTransferDataStart and GetCheckValidSoftware all expect the same
        /// short response frame; only the first two mark it as required.
        /// </summary>
        public static Message GetRequestDownload(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "100B340044000000"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "300000")
                );
        }

        /// <summary>
        /// Sends the same request payload as GetConsecutiveDataOfChecksum, but does not require a
        /// reply and expects a different frame.
        /// </summary>
        public static Message GetConsecutiveData(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "2100000000000000"),
                TransmitType.ResponseNotNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "0374108000000000")
                );
        }

        /// <summary>
        /// The request ends in zero bytes, and this method places no package data into it.
        /// </summary>
        public static Message GetTransferDataStart(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "1FFA360000000000"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "300000")
                );
        }

        public static Message GetTransferDataContinue(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "2000000000000000"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "0476000000000000")
                );
        }

        public static Message GetTransferExit(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "0137"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "0177")
                );
        }

        public static Message GetStartCheckRoutine(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "043101FF00"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "057101FF00")
                );
        }

        /// <summary>
        /// Shares its expected response frame with GetMemoryErase2; only the second of the two is
        /// marked ResponseNecessary.
        /// </summary>
        public static Message GetMemoryErase1(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "100D3101FF004400"),
                TransmitType.ResponseNotNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "057101FF00000000")
                );
        }

        public static Message GetMemoryErase2(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "21440200000E5764"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "057101FF00000000")
                );
        }

        public static Message GetCheckValidSoftware(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "1060310103040102"),
                TransmitType.ResponseNotNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "300000")
                );
        }

        /// <summary>
        /// Together with GetCheckValidSoftware this forms a pair in which only this second message
        /// requires a reply.
        /// </summary>
        public static Message GetEndOfCheckValidSoftware(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "27D9B6D9251319EA"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "0571010304")
                );
        }

        /// <summary>
        /// Paired with GetConsecutiveDataOfChecksum, and both are ResponseNecessary, unlike
        /// GetConsecutiveData.
        /// </summary>
        public static Message GetFirstDataOfChecksum(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "1008310103040001"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "3000000000000000")
                );
        }

        public static Message GetConsecutiveDataOfChecksum(uint reqId, uint responseId)
        {
            return new Message(
                CanUtils.CreateTalreTorMessage(reqId, "2100000000000000"),
                TransmitType.ResponseNecessary,
                CanUtils.CreateTalreTorMessage(responseId, "057101030400")
                );
        }
        #endregion
    }
}
