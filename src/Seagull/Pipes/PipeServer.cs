/*
 * Serves one client over a named pipe on a background thread. Callers run CreateServerPipe, then
 * StartProcessMessageThread, and later Shutdown with Join or WaitForShutdown. The worker waits for
 * a connection, then reads a fixed-length header and a bounded payload for each message. It passes
 * each message to the subclass's ParseIncomingMessage and writes back a reply header. The shutdown
 * flag and the pipe stream are shared between the caller and the worker, and the worker's catch
 * blocks check the flag to tell a requested close from a failure.
 */
using QuaneRo;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
namespace Seagull.Pipes
{
	internal enum PipeMessageID
	{
		Undefined,
		Shutdown = 256,
		Encode = 512,
		EncodeAndShutdown = 513,
		AddEncoder = 768,
		DelEncoder = 769,
		KeepAlive = 770
	}
	internal enum PipeErrorCode
	{
		NoError = 0,
		UnknownErrorCode = -1,
		InvalidPrinterInterface = 200001,
		ActionNotSupported = 200002,
		EncodingXMLSyntaxError = 200003,
		AddEncoderNotEnoughParamenters = 200004,
		AddEncoderPipeNotCreated = 200005,
	}
	/// <summary>
	/// An instance serves a single connection: once its message loop ends, the worker thread exits
	/// and does not wait for another client.
	/// </summary>
	abstract class PipeServer
	{
		public delegate void OnActivityDelegate();
		/// <summary>
		/// Invoked on the worker thread each time a complete header arrives, with no null check, so
		/// it must be assigned before the thread is started.
		/// </summary>
		public OnActivityDelegate OnActivity;
		private bool _connected;
		public TaggedEventLog _pipeEventLog;
		private string _pipeName;
		private NamedPipeServerStream _namedPipeServer;
		private Thread _serverThread;
		/// <summary>
		/// Set by Shutdown from any thread and polled by the worker between steps.
		/// </summary>
		private AtomicFlag _shutdown;
		private const int PIPE_IN_BUFFER_SIZE = 2048;
		private const int PIPE_OUT_BUFFER_SIZE = 1024;
		/// <summary>
		/// 1024 * 1024 = 1048576 bytes; a header claiming more ends the loop instead of allocating
		/// the buffer.
		/// </summary>
		private const uint MAX_PAYLOAD_SIZE = 1024 * 1024;
		/// <summary>
		/// Fills replyMessageHeader, which arrives already marked valid; returning false makes the
		/// loop flush the reply and shut the server down.
		/// </summary>
		protected abstract bool ParseIncomingMessage(PipeMessageHeader messageHeader, byte[] payloadBuffer, PipeMessageHeader replyMessageHeader);
		protected PipeServer(SeagullLogInterface eventLog, string pipeName)
		{
			this._pipeEventLog = new TaggedEventLog(eventLog, pipeName, 50);
			this._pipeName = pipeName;
			this._shutdown = new AtomicFlag();
		}
		/// <summary>
		/// Must run before StartProcessMessageThread, since the worker uses the stream created
		/// here; returns false after logging if construction throws.
		/// </summary>
		public bool CreateServerPipe()
		{
			string callerName = "CreateServerPipe";
			bool pipeCreated = true;
			this._pipeEventLog.LogInfo("Enter: Pipe: " + this.GetQuotedPipeName(), callerName);
			try
			{
				// Mono refuses any PipeSecurity off Windows, so there the pipe gets none.
				PipeSecurity pipeSecurity = null;
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				{
					pipeSecurity = new PipeSecurity();
					SecurityIdentifier identity = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
					// Authenticated users get data, attribute and permission-read access but not
					// Delete, which only the current account's rule below adds.
					PipeAccessRights authenticatedUserRights = PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize;
					PipeAccessRule authenticatedUserRule = new PipeAccessRule(identity, authenticatedUserRights, AccessControlType.Allow);
					pipeSecurity.AddAccessRule(authenticatedUserRule);
					PipeAccessRights currentUserRights = PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.Delete | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize;
					PipeAccessRule currentUserRule = new PipeAccessRule(WindowsIdentity.GetCurrent().Name, currentUserRights, AccessControlType.Allow);
					pipeSecurity.AddAccessRule(currentUserRule);
				}
				// A maximum of one instance means a single server end for this pipe name.
				this._namedPipeServer = new NamedPipeServerStream(this._pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, PIPE_IN_BUFFER_SIZE, PIPE_OUT_BUFFER_SIZE, pipeSecurity);
			}
			catch (SystemException ex)
			{
				this._pipeEventLog.LogError("NamedPipeServerStream:Exception  " + ex.ToString(), callerName);
				pipeCreated = false;
			}
			return pipeCreated;
		}
		/// <summary>
		/// The thread object is created even after shutdown, so Join finds an unstarted thread,
		/// gets ThreadStateException and treats it as exited; this method always returns true.
		/// </summary>
		public bool StartProcessMessageThread()
		{
			bool result = true;
			this._serverThread = new Thread(PipeServerThreadProc);
			if (!this.IsShutdown())
			{
				this._serverThread.Start(this);
			}
			return result;
		}
		private static void PipeServerThreadProc(object data)
		{
			((PipeServer)data).PipeServerRun();
		}
		private void PipeServerRun()
		{
			string callerName = "PipeServerRun";
			bool connected = false;
			try
			{
				// Blocks until a client connects; if Shutdown closes the stream first, the
				// ObjectDisposedException handler below logs it as a normal exit.
				this._namedPipeServer.WaitForConnection();
				connected = true;
			}
			catch (ObjectDisposedException ex)
			{
				if (this.IsShutdown())
				{
					this._pipeEventLog.LogInfo("Shutdown detected, exiting.", callerName);
				}
				else
				{
					this._pipeEventLog.LogError("WaitForConnection:Exception on pipe: " + this.GetQuotedPipeName() + " Exception:" + ex.ToString(), callerName);
				}
			}
			catch (IOException ex)
			{
				this._pipeEventLog.LogError("WaitForConnection: Unable to connect due to IOException on pipe: " + this.GetQuotedPipeName() + " Exception:" + ex.ToString(), callerName);
			}
			catch (SystemException ex)
			{
				this._pipeEventLog.LogError("WaitForConnection:Exception on pipe: " + this.GetQuotedPipeName() + " Exception:" + ex.ToString(), callerName);
			}
			if (connected)
			{
				this.ProcessMessages();
			}
			this._pipeEventLog.LogInfo("Thread Exit on pipe: " + this.GetQuotedPipeName(), callerName);
		}
		private void ProcessMessages()
		{
			string callerName = "ProcessMessages";
			PipeMessageHeader messageHeader = new PipeMessageHeader();
			// Sized once from the header's raw length and reused for every message.
			byte[] headerBuffer = new byte[messageHeader.GetRequiredRawBufferLength()];
			while (!this.IsShutdown() && this._namedPipeServer.IsConnected)
			{
				bool continueMessageLoop = true;
				// Reset each pass so that a short header read leaves it invalid and no stale
				// header is handled again.
				messageHeader.InvalidateHeader();
				int headerBytes = this.ReadFromPipe(ref headerBuffer);
				// Under Mono a hung-up client reads as 0 bytes while IsConnected stays true.
				if (headerBytes == 0)
				{
					break;
				}
				// ReadFromPipe returns fewer bytes only after a hang-up or a caught exception, so
				// a partial header stays invalid and is skipped.
				if (headerBytes == headerBuffer.Length)
				{
					this.OnActivity();
					messageHeader.SetFromRawBytes(headerBuffer);
				}
				if (messageHeader.IsValid)
				{
					uint payloadSize = messageHeader.PayloadSize;
					if (payloadSize > MAX_PAYLOAD_SIZE)
					{
						this._pipeEventLog.LogError("Payload error on: " + this.GetQuotedPipeName() + ". Payload size " + payloadSize + " is too large", callerName);
						break;
					}
					// A header with a zero payload size is neither parsed nor answered.
					if (payloadSize != 0)
					{
						byte[] payloadBuffer = new byte[payloadSize];
						if (this.ReadFromPipe(ref payloadBuffer) == payloadSize)
						{
							PipeMessageHeader replyMessageHeader = new PipeMessageHeader();
							replyMessageHeader.IsValid = true;
							// Checked again because Shutdown may have been called from another
							// thread while the payload was being read.
							if (!this.IsShutdown())
							{
								continueMessageLoop = this.ParseIncomingMessage(messageHeader, payloadBuffer, replyMessageHeader);
							}
							if (!this.IsShutdown())
							{
								try
								{
									// The reply consists of the header bytes only.
									this._namedPipeServer.Write(replyMessageHeader.GetRawBytes(), 0, replyMessageHeader.GetRequiredRawBufferLength());
								}
								catch (ObjectDisposedException ex)
								{
									if (this.IsShutdown())
									{
										this._pipeEventLog.LogInfo("During Write of reply shutdown detected on pipe: " + this.GetQuotedPipeName() + " exiting.", callerName);
									}
									else
									{
										this._pipeEventLog.LogError("Exception while writing reply message on pipe: " + this.GetQuotedPipeName() + " Exception:" + ex.ToString(), callerName);
									}
								}
								catch (IOException ex)
								{
									this._pipeEventLog.LogWarn("Exception while writing reply message on pipe: " + this.GetQuotedPipeName() + "Exception:" + ex.ToString(), callerName);
								}
							}
							// Flush comes before Shutdown so the reply is pushed out before the
							// stream is closed; Shutdown also sets the flag that ends the loop.
							if (!continueMessageLoop)
							{
								this._namedPipeServer.Flush();
								this.Shutdown();
							}
						}
						else if (!this.IsShutdown() && this._namedPipeServer.IsConnected)
						{
							// A short payload read is logged here only while still connected and
							// not shutting down; the loop then tries the next header.
							this._pipeEventLog.LogError("Payload error on: " + this.GetQuotedPipeName() + ". No data received", callerName);
						}
					}
				}
			}
			// Checked first so the status string is only built when detailed logging is on.
			if (this._pipeEventLog.IsLogEnabled(OEventLogMaskBit.DetailInfo))
			{
				this._pipeEventLog.LogInfo("Process Message loop stopped on: " + this.GetQuotedPipeName() + ". IsShutdown: " + (this.IsShutdown() ? "True" : "False") +
				                           " IsConnected: " + (this._namedPipeServer.IsConnected ? "True" : "False"), callerName);
			}
		}
		/// <summary>
		/// Returns the number of bytes read, which is less than buffer.Length only if the client
		/// hung up or a read threw; exceptions are logged, not rethrown.
		/// </summary>
		private int ReadFromPipe(ref byte[] buffer)
		{
			string callerName = "ReadFromPipe";
			int result = 0;
			try
			{
				// One Read may return part of a message, so read until the buffer is full or the client hangs up.
				int count = 1;
				while (result < buffer.Length && count > 0)
				{
					count = this._namedPipeServer.Read(buffer, result, buffer.Length - result);
					result += count;
				}
			}
			catch (ObjectDisposedException ex)
			{
				if (this.IsShutdown())
				{
					this._pipeEventLog.LogInfo("Shutdown detected, exiting.", callerName);
				}
				else
				{
					this._pipeEventLog.LogError("Exception reading named pipe, on pipe: " + this.GetQuotedPipeName() + " Exception:" + ex.ToString(), callerName);
				}
			}
			catch (SystemException ex)
			{
				this._pipeEventLog.LogError("Exception reading named pipe, on pipe: " + this.GetQuotedPipeName() + " Exception:" + ex.ToString(), callerName);
			}
			return result;
		}
		/// <summary>
		/// The flag is set before Close so that a worker call failing on the closed stream sees it
		/// and logs an info message instead of an error.
		/// </summary>
		public void Shutdown()
		{
			string callerName = "Shutdown";
			this._pipeEventLog.LogInfo("Enter on pipe: " + this.GetQuotedPipeName(), callerName);
			this._shutdown.Set();
			this._namedPipeServer.Close();
		}
		public bool IsShutdown()
		{
			return this._shutdown.IsSet();
		}
		/// <summary>
		/// Returns true when no thread exists, when the thread was never started, or when it exits
		/// within the timeout.
		/// </summary>
		public bool Join(int timeoutMilliseconds)
		{
			string callerName = "Join";
			bool result = true;
			try
			{
				this._pipeEventLog.LogInfo("Waiting for thread to exit for pipe: " + this.GetQuotedPipeName(), callerName);
				if (this._serverThread != null)
				{
					result = this._serverThread.Join(timeoutMilliseconds);
				}
			}
			catch (ThreadStateException)
			{
				result = true;
			}
			return result;
		}
		/// <summary>
		/// A timeout of zero or less aborts the thread at once; otherwise the thread is aborted
		/// only if Join times out.
		/// </summary>
		public void WaitForShutdown(int timeoutMilliseconds)
		{
			string callerName = "WaitForShutdown";
			if (timeoutMilliseconds > 0)
			{
				if (!this.Join(timeoutMilliseconds))
				{
					this._pipeEventLog.LogWarn("The pipe didn't shutdown gracefully. PipeName: " + this.GetPipeName(), callerName);
					this.TerminateThreadIfAlive();
				}
			}
			else
			{
				this._pipeEventLog.LogInfo("Forced to immediately terminate thread. PipeName: " + this.GetPipeName(), callerName);
				this.TerminateThreadIfAlive();
			}
		}
		public void TerminateThreadIfAlive()
		{
			string callerName = "TerminateThreadIfAlive";
			if (this._serverThread != null && this._serverThread.IsAlive)
			{
				this._pipeEventLog.LogWarn("Aborting thread for the pipe: " + this._pipeName, callerName);
				this._serverThread.Abort();
			}
		}
		public string GetPipeName()
		{
			return this._pipeName;
		}
		public string GetQuotedPipeName()
		{
			// For example, a pipe named abc is logged as "abc" with the quotes.
			return "\"" + this._pipeName + "\"";
		}
	}
}
