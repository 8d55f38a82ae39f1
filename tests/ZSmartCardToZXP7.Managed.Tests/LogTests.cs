/*
 * Checks two things: that TaggedEventLog records reach the Mono-backed Application event log
 * filtered by a per-source registry mask, and that PipeMessageHeader accepts raw header bytes only
 * when their fields are right.
 */
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using QuaneRo;
using Seagull.Pipes;
using Xunit;

namespace ZSmartCardToZXP7.Managed.Tests
{
    public class LogTests
    {
        [Fact]
        public void TaggedRecordsLandInTheEventLogUnderTheRegistryMask()
        {
            using (RegistryKey masks = Registry.LocalMachine.CreateSubKey(Given.MaskKey))
            {
                // Only Job7 Masked gets a registry value, so Job7 Default keeps the Default mask
                // passed to InitLogging.
                masks.SetValue("Job7 Masked", new OEventLogMask(OEventLogMaskBit.Errors | OEventLogMaskBit.DetailInfo).AsInt);
            }
            foreach (string source in new[] { "Job7 Masked", "Job7 Default" })
            {
                OEventLogM log = new OEventLogM();
                log.InitLogging(source, new OEventLogMask(OEventLogMaskBit.Default));
                TaggedEventLog pipeLog = new TaggedEventLog(log, "Job7Pipe", 50);
                pipeLog.AddTag("Printer: P7", 70);
                pipeLog.LogError("failed", "Caller");
                pipeLog.LogWarn("warned", "Caller");
                pipeLog.LogInfo("detail", "Caller");
            }

            EventLogEntry[] entries = new EventLog("Application").Entries.Cast<EventLogEntry>().ToArray();
            // A message joins the log's tag, each added tag, the caller and the text with ": ".
            // The masked source keeps the error and the detail record and drops the warning. The
            // default source keeps the error and the warning.
            Assert.Equal(new[] { "Job7Pipe: Printer: P7: Caller: failed", "Job7Pipe: Printer: P7: Caller: detail" },
                         entries.Where(entry => entry.Source == "Job7 Masked").Select(entry => entry.Message));
            Assert.Equal(new[] { "Error", "Information" },
                         entries.Where(entry => entry.Source == "Job7 Masked").Select(entry => entry.EntryType.ToString()));
            Assert.Equal(new[] { "Error", "Warning" },
                         entries.Where(entry => entry.Source == "Job7 Default").Select(entry => entry.EntryType.ToString()));
        }

        [Theory]
        [InlineData("#@SS", 16, 512, true)]
        [InlineData("#@SX", 16, 512, false)]
        [InlineData("#@SS", 15, 512, false)]
        [InlineData("#@SS", 16, 514, false)]
        public void HeaderIsValidOnlyWithSignatureLengthAndKnownId(string signature, int length, int messageId, bool isValid)
        {
            // The signature takes bytes 0-3 and the message id bytes 4-7. A wrong signature, a
            // length of 15 or the id 514 leaves the header invalid with MessageId Undefined.
            byte[] raw = new byte[length];
            System.Text.Encoding.ASCII.GetBytes(signature).CopyTo(raw, 0);
            System.BitConverter.GetBytes(messageId).CopyTo(raw, 4);
            raw[8] = 7;
            PipeMessageHeader header = new PipeMessageHeader();
            header.SetFromRawBytes(raw);
            Assert.Equal(isValid, header.IsValid);
            Assert.Equal(isValid ? PipeMessageID.Encode : PipeMessageID.Undefined, header.MessageId);
        }
    }
}
