using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace QuaneRo
{
    /// <summary>
    /// Base event log writer. Messages pass a category mask and go to the Application log under a
    /// source named after the log name. Initialisation and writes lock on this instance.
    /// </summary>
    public class OEventLogM : SeagullLogInterface
    {
        /// <summary>
        /// Event ID for each record comes from its entry type. Entry types other than the three
        /// below get 0.
        /// </summary>
        private const int EVENT_ID_BASE_UNDEFINED = 0;
        private const int EVENT_ID_BASE_INFO = 256;
        private const int EVENT_ID_BASE_WARN = 512;
        private const int EVENT_ID_BASE_ERROR = 768;

        private string _logName;
      private OEventLogMask _logMask;

      private EventLog _zEventLog;

      /// <summary>
      /// Stores the name and mask. If HKLM holds a value named logName under the mask subkey, it
      /// replaces the whole mask, not single bits. _logMask is the caller's object, so that value
      /// also changes the mask that was passed in. CreateSubKey needs write access to HKLM; any
      /// failure keeps the default mask.
      /// </summary>
      public void InitLogging(string logName, OEventLogMask defaultMask)
      {
         string callerName = "InitLogging";
         lock(this)
         {
            _logName = logName;
            _logMask = defaultMask;       

            try
            {
               const string MASK_SUBKEY = @"Software\Seagull Scientific\Drivers\DebugLogMasks";
               RegistryKey zMaskRegKey = Registry.LocalMachine.CreateSubKey(MASK_SUBKEY);
               // A missing value yields defaultMask.AsInt, so the mask is unchanged in that case.
               object obj = zMaskRegKey.GetValue(logName, defaultMask.AsInt);
               if (obj != null)
               {
                  if (obj is int)
                  {
                     _logMask.AsInt = (int) obj;
                  }
                  else if (obj is uint)
                  {
                     _logMask.AsInt = (int) obj;
                  }
               }
               zMaskRegKey.Close();
            }
            catch (Exception ex)
            {
               // Goes through the mask just set, so this shows only if Warnings is enabled.
               // Monitor locks are reentrant, so logging while holding the lock does not deadlock.
               this.LogWarn("OEventLogM.InitLogging exception: " + ex.ToString(), callerName);
            }            
         }
      }


      /// <summary>
      /// Opens the log lazily on the first write. It returns false when no name is set or the
      /// source cannot be found or created; creating a source usually needs administrative rights.
      /// The next write tries again, because _zEventLog stays null.
      /// </summary>
      private bool PrepareToLog()
      {
         bool bPrepared = false;

         try
         {
            if (_zEventLog != null)
            {
               bPrepared = true;
            }
            else if (_logName != null && _logName.Length > 0)
            {
               if (!EventLog.SourceExists(_logName))
               {
                  EventLog.CreateEventSource(_logName, "Application");
               }

               // Rechecked so that _zEventLog is only set once the source really exists.
               if (EventLog.SourceExists(_logName))
               {
                  _zEventLog = new EventLog();
                  _zEventLog.Source = _logName;
                  bPrepared = true;
               }
            }
         }
         catch (Exception)
         {
            // Just eat the exception and return false to indicate we could not log
         }

         return bPrepared;
      }


        public bool IsLogEnabled(OEventLogMaskBit category)
        {
            return _logMask.IsLogEnabled(category);
        }

        // Map category to entry type for logging
        private EventLogEntryType MapMaskBit(OEventLogMaskBit category)
        {
            // Only Warnings and Errors have their own entry types. Every other bit, including Info
            // and DetailInfo, is written as Information.
            EventLogEntryType entryType;
            switch (category)
            {
                case OEventLogMaskBit.Warnings:
                    entryType = EventLogEntryType.Warning;
                    break;
                case OEventLogMaskBit.Errors:
                    entryType = EventLogEntryType.Error;
                    break;
                default:
                    entryType = EventLogEntryType.Information;
                    break;
            }

            return entryType;
        }

        /// <summary>
        /// May be called by user directly, but typically called from other convenience methods when category is in the mask.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="category"></param>
        public void LogRawEvent(string message, OEventLogMaskBit category)
        {
            // Writes without checking the mask; callers do that check. Every exception is
            // swallowed, so logging never throws into the caller.
            lock (this)
            {
                try
                {
                    // Map category to entry type for logging
                    EventLogEntryType entryType = MapMaskBit(category);


                    // Do the write - checking to see if debugger should be involved
                    bool bUseDebugger = false;

                    if (!bUseDebugger)
                    {
                        if (IsLogEnabled(OEventLogMaskBit.SendToDebugger))
                        {
                           bUseDebugger = true;
                        }
                    }

                    if (bUseDebugger)
                    {
                        Debugger.Log(0, null, message + Environment.NewLine);
                    }

                    if (PrepareToLog())
                    {
                        // Extra data stored with each event record, one 8-byte slot per field:
                        //   0 - Version of this format
                        //   1 - Tick count raw
                        //   2 - Perf counter raw
                        //   3 - Category of this tag
                        //   4 - ID of calling thread when logging happened
                        //   5 - Process ID of this process
                        //   6 - Managed thread ID of the thread in this process
                        byte[] extraData = new byte[7 * sizeof(long)];
                        Array.Clear(extraData, 0, extraData.Length);      // clear it all out

                        // initialize the static stuff - layout of each entry is defined above
                        byte[] bytes = BitConverter.GetBytes(3);
                        // Each value fills only the low bytes of its 8-byte slot, in machine byte
                        // order. The rest stays zero; for example, the 4-byte version 3 leaves
                        // bytes 4 to 7 empty.
                        Array.Copy(bytes, 0, extraData, 0 * sizeof(long), bytes.Length);

                        // This tick count is 32 bits and wraps. The performance counter below is 8
                        // bytes and fills its slot.
                        bytes = BitConverter.GetBytes(QueryPerfCounter.GetTickCountRaw());
                        Array.Copy(bytes, 0, extraData, 1 * sizeof(long), bytes.Length);

                        bytes = BitConverter.GetBytes(QueryPerfCounter.ReadCounterRaw());
                        Array.Copy(bytes, 0, extraData, 2 * sizeof(long), bytes.Length);

                        bytes = BitConverter.GetBytes((uint)category);
                        Array.Copy(bytes, 0, extraData, 3 * sizeof(long), bytes.Length);

                        // This is the OS thread ID. It is not the same as the managed thread ID in
                        // slot 6.
                        bytes = BitConverter.GetBytes(AppDomain.GetCurrentThreadId());
                        Array.Copy(bytes, 0, extraData, 4 * sizeof(long), bytes.Length);

                        bytes = BitConverter.GetBytes(Process.GetCurrentProcess().Id);
                        Array.Copy(bytes, 0, extraData, 5 * sizeof(long), bytes.Length);

                        bytes = BitConverter.GetBytes(Thread.CurrentThread.ManagedThreadId);
                        Array.Copy(bytes, 0, extraData, 6 * sizeof(long), bytes.Length);

                        // For example, Warning gives event ID 512 and Error gives 768.
                        int eventId = MapEntryTypeToID(entryType);

                        // Do the actual write to the event log - with retry on odd write failures
                        bool zOopsLogFailed = false;
                        try
                        {
                            // Category 0, with the 56-byte extra data (7 × 8) attached to the
                            // record.
                            _zEventLog.WriteEntry(message, entryType, eventId, 0, extraData);
                        }
                        catch (Exception)
                        {
                            zOopsLogFailed = true;
                        }

                        // Retry 1 more time if failed - userful for UI/filter apps watching but may not be needed for this
                        if (zOopsLogFailed)
                        {
                            // Only one retry; a second failure is dropped.
                            try
                            {
                               _zEventLog.WriteEntry(message, entryType, eventId, 0, extraData);
                            }
                            catch (Exception)
                            {
                               zOopsLogFailed = true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Just eat the exception
                }
            }
        }


        private int MapEntryTypeToID(EventLogEntryType entryType)
        {
            int id;
            switch (entryType)
            {
                case EventLogEntryType.Information:
                    id = EVENT_ID_BASE_INFO;
                    break;
                case EventLogEntryType.Warning:
                    id = EVENT_ID_BASE_WARN;
                    break;
                case EventLogEntryType.Error:
                    id = EVENT_ID_BASE_ERROR;
                    break;
                default:
                    id = EVENT_ID_BASE_UNDEFINED;
                    break;
            }

            return id;
        }

        /// <summary>
        /// Log an error message with argument to provide caller name for tagging outside derrived classes
        /// </summary>
        /// <param name="message"></param>
      public void LogError(string message, string callerName)
      {
         LogEventWithCallerName(message, OEventLogMaskBit.Errors, callerName);
      }

        /// <summary>
        /// Log an warning message with caller name for tagging outside derrived classes
        /// </summary>
        /// <param name="message"></param>
      public void LogWarn(string message, string callerName)
      {
         LogEventWithCallerName(message, OEventLogMaskBit.Warnings, callerName);
      }

        /// <summary>
        /// Log an info message with caller name for tagging outside derrived classes
        /// </summary>
        /// <param name="message"></param>
      public void LogInfo(string message, string callerName)
      {
         LogEventWithCallerName(message, OEventLogMaskBit.DetailInfo, callerName);
      }

      /// <summary>
      /// Log an info message with caller name for tagging outside derrived classes - with debugger only logging
      /// </summary>
      /// <param name="message"></param>
      public void LogInfoDbg(string message, string callerName)
      {
      }

      /// <summary>
      /// Log an info message with category and caller name for tagging outside derrived classes
      /// WARNING category must be one of the 3 standard categories: Errors, Warnings, DetailInfo
      /// </summary>
      /// <param name="message"></param>
      public void LogInfo(string message, OEventLogMaskBit category, string callerName)
      {
         // A category outside the three standard ones still logs if its bit is set, and is written
         // as Information.
         LogEventWithCallerName(message, category, callerName);
      }

      /// <summary>
      /// Log an info message with category and caller name for tagging outside derrived classes - with debugger only logging
      /// WARNING category must be one of the 3 standard categories: Errors, Warnings, DetailInfo
      /// </summary>
      /// <param name="message"></param>
      public void LogInfoDbg(string message, OEventLogMaskBit category, string callerName)
      {
      }


        /// <summary>
        /// Check category for mask and log if it is enabled
        /// </summary>
        /// <param name="category">Mask bit category</param>
        /// <param name="message"></param>
      private void LogEventWithCallerName(string message, OEventLogMaskBit category, string callerName)
      {
         if (IsLogEnabled(category))
         {
            // For example, callerName "Main" and message "Starting" give "Main: Starting".
            string msg = callerName + ": " + message;
            LogRawEvent(msg, category);
         }
      }

      /// <summary>
      /// Called by sub-class to return base class pointer
      /// </summary>
      /// <returns></returns>
       public SeagullLogInterface GetBaseLog()
       {
          return this;
       }

        /// <summary>
        /// Returns true if this class is not a sub-class (ie the object is OEventLogM or a sub-class of it) 
        /// </summary>
        /// <returns></returns>
      public bool IsBaseLog()
      {
         // TaggedEventLog stops forwarding here and casts this object to OEventLogM.
         return true;
      }



        /// <summary>
        /// Will pause for at most seconds or until the debugger attaches (if this logging is enabled)
        /// </summary>
        /// <param name="seconds"></param>
        [Conditional("DEBUG")]
        public void WaitForDebugger(int seconds, bool logThisCall, string callerName)
      {
         // Calls to this method are compiled out unless DEBUG is defined where they are made.
         if (IsLogEnabled(OEventLogMaskBit.WaitForDebugger))
         {
            if (Debugger.IsAttached)
            {
               if (logThisCall)
               {
                  LogEventWithCallerName("Debugger is already attached Continuing...", OEventLogMaskBit.DetailInfo, callerName);
               }
            }
            else
            {
               StringBuilder msg = new StringBuilder();
               msg.Append("Waiting for a debugger to attach to \"");
               msg.Append(Process.GetCurrentProcess().ProcessName);
               msg.Append("\". Waiting up to ");
               msg.Append(seconds);
               msg.Append(" seconds.");
               LogEventWithCallerName(msg.ToString(), OEventLogMaskBit.Warnings, callerName);

               bool bDebuggerAttached = false;
               // The loop checks twice a second, with a 500 ms sleep each time, so 20 waits about 20 s.
               for (int i = 0; i < seconds * 2; i++)
               {
                  // See if debugger attached. 
                  if (Debugger.IsAttached)
                  {
                     LogEventWithCallerName("Detected debugger present. Continuing...", OEventLogMaskBit.DetailInfo, callerName);
                     bDebuggerAttached = true;
                     break;
                  }
                  else
                  {
                     // Stops waiting if the WaitForDebugger bit is cleared during the wait.
                     if (!IsLogEnabled(OEventLogMaskBit.WaitForDebugger))
                     {
                        break;
                     }
                                          
                     Thread.Sleep(500);      // Sleep for a little while before checking for a debugger again
                  }
               }

               if (bDebuggerAttached)
               {
                  // Breaks only when a debugger attached during the wait, not when one was already
                  // attached.
                  if (IsLogEnabled(OEventLogMaskBit.WaitForDebuggerAndBreak))
                  {
                     Debugger.Break();
                  }
               }
               else
               {
                  LogEventWithCallerName("Timed out waiting fo debugger. Continuing...", OEventLogMaskBit.Errors, callerName);
               }
            }
         }
         else
         {
            if (logThisCall)
            {
               LogEventWithCallerName("Wait for debugger is not enabled. Continuing...", OEventLogMaskBit.DetailInfo, callerName);
            }
         }
      }
   }
}
