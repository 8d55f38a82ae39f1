using System;
using System.Linq;
using System.Threading;
using Seagull.Pipes;

namespace ZSmartCardToZXP7.Managed
{
    /// <summary>
    /// Entry point. Serves the pipe until the server thread ends or no activity is seen for
    /// IDLE_SHUTDOWN_MINUTES one-minute checks.
    /// </summary>
    class Program
    {
        public static QuaneRo.OEventLogM ZSDKEventLogM;

        public static bool g_IsUsingControlChannel = false;

        public static PipeServer g_PipeServer;

        public static WatchParent g_WatchParent;

        public static AtomicFlag g_IsPipeActive;

        /// <summary>
        /// Named mutex, so every process that uses the same name shares it.
        /// </summary>
        public static Mutex g_ShutdownMutex;

        private static bool g_ShutdownMutexHeld = false;

        /// <summary>
        /// One 15 s budget shared by all the shutdown waits, not given to each wait.
        /// </summary>
        private const Int32 ENCODER_THREAD_FORCE_SHUTDOWN_TIMEOUT = 15 * 1000;

        private const int IDLE_SHUTDOWN_MINUTES = 15;

        static void Main(string[] args)
        {
            string callerName = "Main";
            ZSDKEventLogM = new QuaneRo.OEventLogM();
            // A registry value, if present, replaces the Default mask.
            ZSDKEventLogM.InitLogging("Seagull ZSmartCardToZXP7.Managed", new QuaneRo.OEventLogMask(QuaneRo.OEventLogMaskBit.Default));
            ZSDKEventLogM.LogInfo("ZSmartCardToZXP7.Managed Starting", callerName);

            try
            {
                // Created unowned; it is only taken on the idle-shutdown path.
                g_ShutdownMutex = new Mutex(false, "ZSmartCardToZXP7_Shutdown_Mutex");
                g_IsPipeActive = new AtomicFlag();

                CommandArguments commandArguments = new CommandArguments(args);
                // On a bad command line nothing starts, and the process still exits with code 0.
                if (commandArguments.HasCommandLineError)
                {
                    ZSDKEventLogM.LogError("Main: Has command parameters error", callerName);
                }
                else
                {
                    g_IsUsingControlChannel = commandArguments.IsUsingControlChannel;
                    if (g_IsUsingControlChannel)
                    {
                        // /c selects the controller; otherwise a single server is created.
                        g_PipeServer = new ZSmartCardToZXP7Controller(ZSDKEventLogM, commandArguments.GetPipeName());
                    }
                    else
                    {
                        g_PipeServer = new ZSmartCardToZXP7Server(ZSDKEventLogM, commandArguments.GetPipeName());
                    }


                    // Setup activity tracking to support inactivity shutdown
                    g_PipeServer.OnActivity += OnPipeActivity;

                    // Start the Watchdog thread
                    g_WatchParent = new WatchParent(ZSDKEventLogM);
                    g_WatchParent.StartWatchParentThread();

                    g_PipeServer.CreateServerPipe();

                    // If the message thread does not start, the wait and shutdown steps are
                    // skipped.
                    if (g_PipeServer.StartProcessMessageThread())
                    {
                        bool terminateProcess = false;
                        int inactivityCounter = 0;
                        while (!terminateProcess)
                        {
                            // Join returns true once the server thread has ended. Each 60 s
                            // timeout counts as one idle check.
                            terminateProcess = g_PipeServer.Join(60 * 1000);

                            if (!terminateProcess)
                            {
                                // Process activity level tracking to detect inactivity (approximately once per minute while no activity is detected)
                                if (g_IsPipeActive.Exchange(false) == true)
                                {
                                    // Exchange read and cleared the flag in one step, so activity
                                    // after it is seen at the next check.
                                    inactivityCounter = 0;
                                    ZSDKEventLogM.LogInfo("Reset idle timer due to activity", callerName);
                                }
                                else
                                {
                                    inactivityCounter++;
                                    ZSDKEventLogM.LogInfo("Incremented idle time to: " + inactivityCounter, callerName);

                                    // Note: try to get new developers to notice that this will shut down the entire server if its not busy
                                    if (inactivityCounter >= IDLE_SHUTDOWN_MINUTES)
                                    {
                                        // For example, 15 silent checks in a row, about 15
                                        // minutes, reach this point.
                                        ZSDKEventLogM.LogInfo("Detected process is Idle", callerName);

                                        // Make sure that no pipe has come in between the time we check for activity (above) and when we close ourselves (now)
                                        // This is important because we will be reliant on a new call to CreateServerPipe() to revive us and we don't want to start shutdown
                                        //   process if someone was trying to make a connection during the timeout
                                        g_ShutdownMutex.WaitOne();
                                        if (g_IsPipeActive.Exchange(false) == true)             // Activity detected AFTER inactivity detected above, so we'll hold off
                                        {
                                            g_ShutdownMutex.ReleaseMutex();
                                            inactivityCounter = 0;
                                            ZSDKEventLogM.LogWarn("All pipes were idle for " + IDLE_SHUTDOWN_MINUTES + " minutes. But it isn't now. NOT shutting down and mutex released", callerName);
                                        }
                                        else
                                        {
                                            // The mutex stays held through shutdown and is
                                            // released after the waits below.
                                            g_ShutdownMutexHeld = true;      // We are committed to shutting down now, so call it out
                                            ZSDKEventLogM.LogInfo("All pipes were idle for " + IDLE_SHUTDOWN_MINUTES + " minutes. Shutting down server", callerName);
                                            terminateProcess = true;   // Break out of the while(!terminateProcess) loop
                                        }
                                    }
                                }
                            }
                        }              // while(!terminateProcess)

                        // NOTE:: Once the pipe server process returns, then the thread has exited
                        //        Later we may decide to fire off a different thread so that the shutdown events can be logged.
                        ShutdownZSmartCardToZXP7Server();

                        // Give the threads 15 seconds to exit
                        WaitShutdownZSmartCardToZXP7Server();
                    }
                }

                // Released on the thread that took it, as Mutex requires.
                if (g_ShutdownMutexHeld)
                {
                    g_ShutdownMutex.ReleaseMutex();
                    g_ShutdownMutexHeld = false;
                }
            }
            catch (SystemException ex)
            {
                // Only exceptions derived from SystemException are caught here.
                ZSDKEventLogM.LogError("Unhandled Exception, Exiting EXE. Exception: " + ex.ToString(), callerName);
            }

            ZSDKEventLogM.LogInfo("ZSmartCardToZXP7.Managed Exiting", callerName);

            // The exit code is always 0. Environment.Exit also ends any threads that are still
            // running.
            Environment.Exit(0);
        }


        public static void ShutdownZSmartCardToZXP7Server()
        {
            string callerName = "ShutdownZSmartCardToZXP7Server";
            ZSDKEventLogM.LogInfo("Enter", callerName);

            // Signal the watchdog to stop monitoring
            if (g_WatchParent != null)
            {
                g_WatchParent.AbortWatchParentThread();
            }

            if (g_IsUsingControlChannel)
            {
                ((ZSmartCardToZXP7Controller)g_PipeServer).ShutdownAllPipes(true);
            }
            else
            {
                g_PipeServer.Shutdown();
            }
        }


        /// <summary>
        /// The waits share one budget: the watchdog wait uses part of it and the pipes get the
        /// rest.
        /// </summary>
        private static void WaitShutdownZSmartCardToZXP7Server()
        {
            long startTimeMs = QuaneRo.TimeUtil.GetTickCount64();

            // Give threads a chance to exit
            int timeoutMs = ENCODER_THREAD_FORCE_SHUTDOWN_TIMEOUT;
            // g_WatchParent was created in Main before this point.
            g_WatchParent.WaitForShutdownOfParentShutdownThread(timeoutMs);

            // For example, if the watchdog took 4000 ms, the pipes get 11000 ms. If it used the
            // whole budget, this can be zero or negative.
            timeoutMs = ENCODER_THREAD_FORCE_SHUTDOWN_TIMEOUT - ((int)(QuaneRo.TimeUtil.GetTickCount64() - startTimeMs));
            if (g_IsUsingControlChannel)
            {
                ((ZSmartCardToZXP7Controller)g_PipeServer).WaitForShutdownAllPipes(timeoutMs);
            }
            else
            {
                g_PipeServer.WaitForShutdown(timeoutMs);
            }
        }

        private static void OnPipeActivity()
        {
            // Only sets the flag; the main loop reads and clears it about once a minute.
            g_IsPipeActive.Set();
        }
    }
}
