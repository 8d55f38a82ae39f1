/******************************************************************************
** To use the wrapper object, call with name of listed printer in services.msc
** (or "lpt1" for parallel port (not yet implemented)):
**    Gen2TagWrapper _Gen2TagWrapper = new Gen2TagWrapper(MyZSDKEventLogM, "HT500");
**
** Then to use it, call:
**    OEventLogM MyZSDKEventLogM = new OEventLogM();
**    string callerName = "foo";
**    try
**    {
**       Gen2Tag MyGen2Tag = _Gen2TagWrapper.Gen2Tag;
**       result = MyGen2Tag.XXXXXXX();
**    }catch(Exception)
**    {
**       result = 0;
**       MyZSDKEventLogM.LogError("P.XXXXXX(): Exception code caught", callerName);
**    }
 *******************************************************************************/
using System;
using ZXPSCReader.ZXPReader;
using ZXPSCReader.ZXPUHF.UHF;
using QuaneRo;

namespace ZSmartCardToZXP7.Managed
{
   /// <summary>
   /// Owns a connected reader and its Gen2 tag. The constructor connects. Dispose releases the tag,
   /// then the reader, and clears each field, so calling it twice is harmless.
   /// </summary>
   public class Gen2TagWrapper : IDisposable
   {
     private IM6eReader _M6eReader;
     public IGen2Tag Gen2Tag;
     private SeagullLogInterface _eventLog;

      public Gen2TagWrapper(SeagullLogInterface eventLog, string printer)
      {
         string callerName = "Gen2TagWrapper ctor";
         _eventLog = eventLog;

         // Open up a new Printer object given the type and location
         try
         {
            _eventLog.LogInfo("ZXPReader.ReaderFactory.GetM6eReader(), printer = " + printer, callerName);
            _M6eReader = ReaderFactory.GetM6eReader(printer);
            _eventLog.LogInfo("Calling _M6eReader.Connect()", callerName);
            _M6eReader.Connect();
            _eventLog.LogInfo("_M6eReader.Connect() Returned", callerName);
         }
         catch (Exception ex)
         {
            _eventLog.LogError("ZXPReader.ReaderFactory.GetM6eReader or _M6eReader.Connect():Exception  " + ex.ToString(), callerName);
            // Released and rethrown after logging, so the caller never gets a wrapper that failed to connect.
            Dispose();
            throw ex;
         }
         try
         {
            _eventLog.LogInfo("Calling _M6eReader.TagFactory.GetGen2Tag()", callerName);
            Gen2Tag = _M6eReader.TagFactory.GetGen2Tag();
            _eventLog.LogInfo("_M6eReader.TagFactory.GetGen2Tag() Returned", callerName);
         }
         catch (Exception ex)
         {
            _eventLog.LogError("_M6eReader.TagFactory.GetGen2Tag():Exception  " + ex.ToString(), callerName);
            Dispose();
            throw ex;
         }
      }

      public void Dispose()
      {
         string callerName = "Gen2TagWrapper.Dispose";

         try
         {
            // The tag is released before the reader it came from.
            if (Gen2Tag != null)                                 // _Gen2Tag was opened and is still valid... delete
            {
               _eventLog.LogInfo("Calling Gen2Tag.Dispose()", callerName);
               Gen2Tag.Dispose();
               Gen2Tag = null;
            }
         }
         catch (Exception ex)
         {
            _eventLog.LogError("_Gen2Tag.Dispose():Exception " + ex.ToString(), callerName);
            // Just eat the error
         }

         try
         {
            // Each release has its own try, so a failing tag dispose still lets the reader be
            // released.
            if (_M6eReader != null)                        // _M6eReader was created and is still valid... delete
            {
               _eventLog.LogInfo("Calling _M6eReader.Dispose()", callerName);
               _M6eReader.Dispose();
               _M6eReader = null;
            }
         }
         catch (Exception ex)
         {
            _eventLog.LogError("_M6eReader.Dispose():Exception " + ex.ToString(), callerName);
            // Just eat the error
         }
      }
   }
}
