/*
 * Serves one printer's pipe channel, taking XML encode requests and running each through
 * ZXP7EpcGen2Encode. A request's payload is checked against the header's size, stripped of one
 * trailing zero byte and decoded as UTF-8. The XML is then parsed and executed while holding a
 * lock on a static object, so encodes from every server instance in the process run one at a time.
 * Empty or failed XML is reported as EncodingXMLSyntaxError, and the returned flag is false only
 * after Shutdown or EncodeAndShutdown.
 */
using System;
using System.Text;
using System.Threading;

using Seagull.Pipes;
using QuaneRo;

namespace ZSmartCardToZXP7.Managed
{
    class ZSmartCardToZXP7Server : PipeServer
    {
        #region private fields
        private UTF8Encoding _streamEncoding;

        /// <summary>
        /// Static, so every server instance in the process shares this one object; the lock
        /// statement below takes a monitor lock on it, and that is what serializes the encodes.
        /// </summary>
        static Mutex _zxp7EncodeMutex = new Mutex(false, @"ZSmartCardToZXP7ServerEncodingMutex");
        #endregion

        #region public methods
        public ZSmartCardToZXP7Server(SeagullLogInterface eventLog, string pipeName)
            : base(eventLog, pipeName)
        {
            string methodName = "ZSmartCardToZXP7Server ctor";

            _pipeEventLog.LogInfo("Starting", methodName);

            // Created once per server and reused for every payload this channel receives.
            _streamEncoding = new UTF8Encoding(false);
        }
        #endregion

        protected override bool ParseIncomingMessage(PipeMessageHeader requestHeader,
                                                     byte[] payloadBuffer, PipeMessageHeader replyMessageHeader)
        {
            String methodName = "ParseIncomingMessage";

            _pipeEventLog.LogInfo("MessageId: " + requestHeader.MessageId.ToString(), methodName);

            bool continueMessageLoop = true;

            // Each message starts as a success with an empty reply payload; only the failure
            // branches below overwrite the code.
            replyMessageHeader.ErrorCode = PipeErrorCode.NoError;
            replyMessageHeader.PayloadSize = 0;

            switch (requestHeader.MessageId)
            {
                // ZSmartCardToZXP7 encode commands
                case PipeMessageID.Encode:
                case PipeMessageID.EncodeAndShutdown:
                    // A payload whose length differs from the header's size is skipped entirely:
                    // no error code is set and the loop continues, even for EncodeAndShutdown.
                    if ((requestHeader.PayloadSize == payloadBuffer.Length))
                    {
                        // Drops a single trailing zero terminator, e.g. the 5 bytes of "<a/>" plus
                        // a zero become 4, so the decoded string does not end in a NUL character.
                        if (payloadBuffer.Length > 0 && payloadBuffer[payloadBuffer.Length - 1] == 0)
                        {
                            Array.Resize(ref payloadBuffer, payloadBuffer.Length - 1);
                        }

                        // With this encoding, invalid UTF-8 bytes become replacement characters
                        // rather than throwing.
                        string XMLEncodedString = _streamEncoding.GetString(payloadBuffer);

                        if (XMLEncodedString.Length != 0)
                        {
                            ZXP7EpcGen2Encode zxp7EpcGen2Encode = new ZXP7EpcGen2Encode(
                                                                    _pipeEventLog, XMLEncodedString);
                            if (zxp7EpcGen2Encode != null)
                            {
                                bool bResult = false;

                                // Encoding to the M6e Reader is NOT thread safe
                                // Since each printer's zsmartcard7 channel has its own separate thread
                                // and these threads will simultaneously transmit encoding requests to the 
                                // M6eReader, we need to ensure that only one thread is talking to the M6eReader at
                                // a time
                                _pipeEventLog.LogInfo("Aquiring ZXP7 Encode Mutex", methodName);

                                lock (_zxp7EncodeMutex)
                                {
                                    _pipeEventLog.LogInfo("Aquired ZXP7 Encode Mutex", methodName);

                                    bResult = zxp7EpcGen2Encode.ParseAndExecuteXML();

                                    _pipeEventLog.LogInfo("Releasing ZXP7 Encode Mutex", methodName);
                                }

                                // A false result from ParseAndExecuteXML is reported with the same
                                // code as an empty payload.
                                if (bResult == false)
                                {
                                    replyMessageHeader.ErrorCode = PipeErrorCode.EncodingXMLSyntaxError;
                                }
                            }
                            else
                            {
                                replyMessageHeader.ErrorCode = PipeErrorCode.EncodingXMLSyntaxError;
                            }
                        }
                        else
                        {
                            replyMessageHeader.ErrorCode = PipeErrorCode.EncodingXMLSyntaxError;
                        }

                        // After data encode shut down this channel
                        if (requestHeader.MessageId == PipeMessageID.EncodeAndShutdown)
                        {
                            // Set whether or not the encode succeeded, so EncodeAndShutdown always
                            // ends the loop once a well-sized payload was handled.
                            continueMessageLoop = false;
                        }
                    }
                    break;

                case PipeMessageID.Shutdown:
                    continueMessageLoop = false;
                    break;

                default:
                    // Unknown message IDs keep the channel running and only report
                    // ActionNotSupported.
                    continueMessageLoop = true;
                    
                    replyMessageHeader.ErrorCode = PipeErrorCode.ActionNotSupported;
                    break;
            }

            return continueMessageLoop;
        }
    }
}
