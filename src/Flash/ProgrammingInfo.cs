/*
 * Holds one timestamped log entry of a programming run: a text and a DiagnosticMessageState that
 * defaults to Neutral.
 */
using System;

namespace priveRia.Flash
{
    public class ProgrammingInfo
    {
        #region Properties

        public TimeSpan Timestamp { get; set; }
        public String Message { get; set; }
        public DiagnosticMessageState MessageState { get; set; }

        #endregion

        #region Constructors

        public ProgrammingInfo()
        {
            Timestamp = new TimeSpan();
            Message = "";
            MessageState = DiagnosticMessageState.Neutral;
        }

        public ProgrammingInfo(TimeSpan timestamp, string message, DiagnosticMessageState messageState = DiagnosticMessageState.Neutral)
        {
            Timestamp = timestamp;
            Message = message;
            MessageState = messageState;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// MessageState is left out, and the timestamp uses TimeSpan's default format, so 65
        /// seconds gives "00:01:05".
        /// </summary>
        public string[] GetStringArray()
        {
            return new string[] { Timestamp.ToString(), Message };
        }

        #endregion
    }

}
