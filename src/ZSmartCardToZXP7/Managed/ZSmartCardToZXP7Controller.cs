using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Seagull.Pipes;
using QuaneRo;

namespace ZSmartCardToZXP7.Managed
{
    /// <summary>
    /// Control channel. AddEncoder requests start one ZSmartCardToZXP7Server per printer, and a
    /// Shutdown message or ShutdownAllPipes stops them.
    /// </summary>
    class ZSmartCardToZXP7Controller : PipeServer
    {
        /// <summary>
        /// Keyed by each server's pipe name, which is the printer name sent in the AddEncoder
        /// payload.
        /// </summary>
        ConcurrentDictionary<string, ZSmartCardToZXP7Server> _serverList;

        #region ZSmartCardToZXP7Controller
        public ZSmartCardToZXP7Controller(OEventLogM eventLog, string pipeName)
            : base(eventLog, pipeName)
        {
            string methodName = "ZSmartCardToZXP7Controller ctor";

            _pipeEventLog.LogInfo("Starting", methodName);

            _serverList = new ConcurrentDictionary<string, ZSmartCardToZXP7Server>();
        }
        #endregion

        #region ParseIncomingMessage
        protected override bool ParseIncomingMessage(PipeMessageHeader requestHeader,
                                                     byte[] payloadBuffer, PipeMessageHeader replyMessageHeader)
        {
            string methodName = "ParseIncomingMessage";

            _pipeEventLog.LogInfo("MessageId: " + requestHeader.MessageId, methodName);

            bool continueMessageLoop = true;

            replyMessageHeader.ErrorCode = PipeErrorCode.NoError;
            replyMessageHeader.PayloadSize = 0;

            switch (requestHeader.MessageId)
            {
                case PipeMessageID.AddEncoder:
                    if ((requestHeader.PayloadSize == payloadBuffer.Length))
                    {
                        // A single trailing zero byte is dropped so the printer name decoded below
                        // carries no NUL.
                        if (payloadBuffer.Length > 0 && payloadBuffer[payloadBuffer.Length - 1] == 0)
                        {
                            Array.Resize(ref payloadBuffer, payloadBuffer.Length - 1);
                        }

                        UTF8Encoding streamEncoding = new UTF8Encoding(false);

                        string printer = streamEncoding.GetString(payloadBuffer);

                        if (printer.Length != 0)
                        {
                            // The printer name is passed as the new server's pipe name.
                            ZSmartCardToZXP7Server zsmartCardToZXP7Server = new ZSmartCardToZXP7Server(
                                                        _pipeEventLog.GetBaseLog(), printer);

                            // Any activity from any of the servers should cause the timeout in the control channel to
                            // reset
                            zsmartCardToZXP7Server.OnActivity += base.OnActivity;

                            if (zsmartCardToZXP7Server.CreateServerPipe() == true)
                            {
                                // Tracked only after its pipe exists, so ShutdownAllPipes and
                                // WaitForShutdownAllPipes never see a server without a pipe.
                                _serverList.TryAdd(zsmartCardToZXP7Server.GetPipeName(), zsmartCardToZXP7Server);

                                zsmartCardToZXP7Server.StartProcessMessageThread();
                            }
                            else
                            {
                                replyMessageHeader.ErrorCode = PipeErrorCode.AddEncoderPipeNotCreated;

                                _pipeEventLog.LogError("PipeMessageID.AddEncoder unable to create pipe", methodName);
                            }
                        }
                        else
                        {
                            replyMessageHeader.ErrorCode = PipeErrorCode.AddEncoderNotEnoughParamenters;

                            _pipeEventLog.LogError("PipeMessageID.AddEncoder not enough parameters", methodName);
                        }
                    }
                    break;

                case PipeMessageID.Shutdown:
                    // Passes false because returning false from this method already ends the
                    // control loop.
                    ShutdownAllPipes(false);

                    continueMessageLoop = false;
                    break;

                case PipeMessageID.KeepAlive:
                    break;

                default:
                    replyMessageHeader.ErrorCode = PipeErrorCode.ActionNotSupported;
                    break;
            }

            return continueMessageLoop;
        }
        #endregion

        #region ShutdownAllPipes
        /// <summary>
        /// Only signals each server to stop; WaitForShutdownAllPipes does the waiting. Enumerating
        /// the ConcurrentDictionary does not throw if AddEncoder adds a server meanwhile.
        /// </summary>
        public void ShutdownAllPipes(bool shutdownControlChannel)
        {
            foreach (KeyValuePair<string, ZSmartCardToZXP7Server> zsmartcard7Server in _serverList)
            {
                zsmartcard7Server.Value.Shutdown();
            }

            if (shutdownControlChannel == true)
            {
                Shutdown();
            }
        }

        public void WaitForShutdownAllPipes(int maxMillisecondsToWait)
        {
            // Shut down each server and wait for it to actually shut down
            // Let's keep the max time to shut all of these zsmartcard7 servers down in the maxMillisecondsToWait
            // But to also keep each channel's shutdown as fast as possible - so we give each wait the full amount
            // of time to shut down

            Int64 startTime = TimeUtil.GetTickCount64();

            while (_serverList.Count != 0)
            {
                KeyValuePair<string, ZSmartCardToZXP7Server> keyValue = _serverList.First();

                // Example: with a 5000 ms budget and 3000 ms already spent, this server may wait
                // up to 2000 ms.
                int elapsedTime = (int)(TimeUtil.GetTickCount64() - startTime);

                // If the shutdowns have taken longer than the max time we want to wait, the next call
                // to WaitForShutdown will pass in a negative time which basically tells WaitForShutdown to not wait
                int newMaxMillisecondsToWait = maxMillisecondsToWait - elapsedTime;

                keyValue.Value.WaitForShutdown(newMaxMillisecondsToWait);

                ZSmartCardToZXP7Server zSmartCardToZXP7Server;

                // Removed whether or not the wait ended in time, so the loop always ends once
                // every server has had its turn.
                _serverList.TryRemove(keyValue.Key, out zSmartCardToZXP7Server);
            }

            // Now that all dependent pipes are shut down - let's shut done the control loop
            int lastElapsedTime = (int)(TimeUtil.GetTickCount64() - startTime);

            int lastMaxMillisecondsToWait = maxMillisecondsToWait - lastElapsedTime;

            WaitForShutdown(lastMaxMillisecondsToWait);
        }
        #endregion
    }
}
