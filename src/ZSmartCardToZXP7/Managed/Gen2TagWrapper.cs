/******************************************************************************
** To use the wrapper object, call with name of listed printer in services.msc
** (or "lpt1" for parallel port (not yet implemented)):
**    Gen2TagWrapper _Gen2TagWrapper = new Gen2TagWrapper(MyZSDKEventLogM, "HT500");
**
** Then to use it, call:
**    OEventLogM MyZSDKEventLogM = new OEventLogM();
**    string SourceInComment = "foo";
**    try
**    {
**       Gen2Tag MyGen2Tag = _Gen2TagWrapper.Gen2Tag;
**       result = MyGen2Tag.XXXXXXX();
**    }catch(Exception)
**    {
**       result = 0;
**       MyZSDKEventLogM.LogError("P.XXXXXX(): Exception code caught", SourceInComment);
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
     private SeagullLogInterface _zOEventLogM;

      public Gen2TagWrapper(SeagullLogInterface eventLog, string printer)
      {
         string SourceInComment = "Gen2TagWrapper ctor";
         _zOEventLogM = eventLog;

         // Open up a new Printer object given the type and location
         try
         {
            _zOEventLogM.LogInfo("ZXPReader.ReaderFactory.GetM6eReader(), printer = " + printer, SourceInComment);
            _M6eReader = ReaderFactory.GetM6eReader(printer);
            _zOEventLogM.LogInfo("Calling _M6eReader.Connect()", SourceInComment);
            _M6eReader.Connect();
            _zOEventLogM.LogInfo("_M6eReader.Connect() Returned", SourceInComment);
         }
         catch (Exception ex)
         {
            _zOEventLogM.LogError("ZXPReader.ReaderFactory.GetM6eReader or _M6eReader.Connect():Exception  " + ex.ToString(), SourceInComment);
            // Released and rethrown after logging, so the caller never gets a wrapper that failed to connect.
            Dispose();
            throw ex;
         }
         try
         {
            _zOEventLogM.LogInfo("Calling _M6eReader.TagFactory.GetGen2Tag()", SourceInComment);
            Gen2Tag = _M6eReader.TagFactory.GetGen2Tag();
            _zOEventLogM.LogInfo("_M6eReader.TagFactory.GetGen2Tag() Returned", SourceInComment);
         }
         catch (Exception ex)
         {
            _zOEventLogM.LogError("_M6eReader.TagFactory.GetGen2Tag():Exception  " + ex.ToString(), SourceInComment);
            Dispose();
            throw ex;
         }
      }

      public void Dispose()
      {
         string SourceInComment = "Gen2TagWrapper.Dispose";

         try
         {
            // The tag is released before the reader it came from.
            if (Gen2Tag != null)                                 // _Gen2Tag was opened and is still valid... delete
            {
               _zOEventLogM.LogInfo("Calling Gen2Tag.Dispose()", SourceInComment);
               Gen2Tag.Dispose();
               Gen2Tag = null;
            }
         }
         catch (Exception ex)
         {
            _zOEventLogM.LogError("_Gen2Tag.Dispose():Exception " + ex.ToString(), SourceInComment);
            // Just eat the error
         }

         try
         {
            // Each release has its own try, so a failing tag dispose still lets the reader be
            // released.
            if (_M6eReader != null)                        // _M6eReader was created and is still valid... delete
            {
               _zOEventLogM.LogInfo("Calling _M6eReader.Dispose()", SourceInComment);
               _M6eReader.Dispose();
               _M6eReader = null;
            }
         }
         catch (Exception ex)
         {
            _zOEventLogM.LogError("_M6eReader.Dispose():Exception " + ex.ToString(), SourceInComment);
            // Just eat the error
         }
      }
   }
}
