namespace ZSmartCardToZXP7.Managed
{
  using System.Linq;
  using System.Threading;
  using System.Diagnostics;

  /// <summary>
  /// Spawns the parent wait thread, and wait for the process to exit
  /// When a process exits, it will start a shutdown of ZSmartCardToZXP7
  /// </summary>
  internal class WatchParent
  {
    #region Fields
      /// <summary>
      /// Allows for the thread to abort
      /// </summary>
    private System.Threading.ManualResetEvent _abortWatchParentEvent;

      /// <summary>
      /// Thread spawned to wait for the parent process to exit
      /// </summary>
    private System.Threading.Thread _watchParentThread;

      /// <summary>
      /// Event log for output messages
      /// </summary>
    private QuaneRo.OEventLogM _eventLog;
    #endregion
    #region Method(s)
      /// <summary>
      /// Constructor for the WatchParent class.
      /// </summary>
      /// <param name="eventLog">Event log for output</param>
    public WatchParent(QuaneRo.OEventLogM eventLog)
    {
        _eventLog = eventLog;
    }

      /// <summary>
      /// Start the wait for parent thread
      /// </summary>
    public void StartWatchParentThread()
    {
      string FUNCTION_NAME = "StartWatchParentThread";
      _eventLog.LogInfo("Enter", FUNCTION_NAME);

      // Create an event in the non-signalled state
      _abortWatchParentEvent = new ManualResetEvent(false);

      // Create and start the wait for parent thread.
      _watchParentThread = new System.Threading.Thread(WaitParentThreadProc);
      _watchParentThread.Start(this);
    }

      /// <summary>
      /// Set the abort wait for parent, so the thread will exit
      /// </summary>
    public void AbortWatchParentThread()
    {
      string FUNCTION_NAME = "AbortWatchParentThread";
      _eventLog.LogInfo("Setting _abortWatchParentEvent", FUNCTION_NAME);

      _abortWatchParentEvent.Set();
    }

    /// <summary>
    /// Starting method of the wait for parent thread
    /// </summary>
    /// <param name="data">A reference to the WatchParent object</param>
    private static void WaitParentThreadProc(object data)
    {
      ((WatchParent)data).WaitParentThreadProc2();
    }
    /// <summary>
    /// Waits for the parent to exit, and when it does
    /// shuts down ZSmartCardToZXP7
    /// </summary>
    private void WaitParentThreadProc2()
    {
      string FUNCTION_NAME = "WaitParentThreadProc2";
      _eventLog.LogInfo("Thread starting", FUNCTION_NAME);

      Process parent = QuaneRo.ParentProcessUtilities.GetParentProcess();

      if (WaitHandle.WaitAny(new WaitHandle[] { _abortWatchParentEvent, new QuaneRo.ProcessWaitHandle(parent) }) == 1)
      {
        // the process has exited.
        _eventLog.LogWarn("Spooler has exited. Starting the shutdown process", FUNCTION_NAME);        
        Program.ShutdownZSmartCardToZXP7Server();
      }

      _eventLog.LogInfo("Thread exiting", FUNCTION_NAME);
    }

    public void WaitForShutdownOfParentShutdownThread(int maximumWaitTime)
    {
      string FUNCTION_NAME = "WaitForShutdownOfParentShutdownThread";

      if(_watchParentThread.Join(maximumWaitTime) == false )
      {
        _eventLog.LogError("Wait Parent thread didn't terminate", FUNCTION_NAME);
      }
    }

    #endregion
  }
}
