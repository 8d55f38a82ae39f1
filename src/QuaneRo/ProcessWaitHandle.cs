using System;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using System.Threading;


// A class for per-process monitoring, inspired by http://stackoverflow.com/questions/984838/how-to-await-process-exit

// Process.WaitForExit() requests all access rights.  However, a requirement is to be able to monitor processes 
// that are running as different users.  Requesting all access rights means that the calling user must be
// an administrator.

// Use RAII style to simplify the client

namespace QuaneRo
{
   /// <summary>
   /// Wraps an existing process handle. Waits therefore need only the rights that handle already
   /// has. ownsHandle is false, so disposing this leaves the handle to the Process object.
   /// </summary>
   public class ProcessWaitHandle : WaitHandle
   {
      private readonly Process process;

      // Constructor takes the process to monitor
      public ProcessWaitHandle(Process process)
      {
         this.process = process;
         this.SafeWaitHandle = new SafeWaitHandle(process.Handle, false);     // Whether SafeWaitHandle ownership should fail is up for debate
      }
   }
}
