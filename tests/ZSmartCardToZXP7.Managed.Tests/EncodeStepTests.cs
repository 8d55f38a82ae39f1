/*
 * Each test wraps its step elements in a zsdk_job with Given.Job, runs the job in this process and
 * checks the tag file that the simulated encoder wrote for that printer, read back through
 * Given.Tag. Each printer name belongs to one test or test case only, so tag files left in the
 * shared folder cannot mix results. Run returns the job's overall success, and that result is
 * asserted before the tag is inspected.
 */
using QuaneRo;
using Xunit;

namespace ZSmartCardToZXP7.Managed.Tests
{
    /// <summary>
    /// The encoding steps (JOBS.md, job 2), run through ZXP7EpcGen2Encode as ZSmartCardToZXP7Server
    /// runs them; the simulated tag of each printer holds the result.
    /// </summary>
    public class EncodeStepTests
    {
        private static bool Run(string printer, string steps, int portType = 0, int readerConnectPerCard = 1)
        {
            TaggedEventLog pipeLog = new TaggedEventLog(Given.Log, "EncodeStepTests", 50);
            return new ZXP7EpcGen2Encode(pipeLog, Given.Job(printer, steps, portType, readerConnectPerCard)).ParseAndExecuteXML();
        }

        [Theory]
        [InlineData(0, 1)]
        [InlineData(0, 0)]
        [InlineData(1, 1)]
        public void PrinterConnectsForEveryStepOfTheJob(int portType, int readerConnectPerCard)
        {
            // The three cases give Printer01, Printer00 and Printer11, one tag file each.
            string printer = "Printer" + portType + readerConnectPerCard;
            Assert.True(Run(printer, "<write segment=\"1\" offset=\"0\" data=\"ABCD\"/><write segment=\"3\" offset=\"0\" data=\"1234\"/>",
                            portType, readerConnectPerCard));
            Assert.Equal("ABCD", Given.Tag(printer)["bank1"]);
            Assert.Equal("1234", Given.Tag(printer)["bank3"]);
        }

        [Fact]
        public void WriteLandsInTheBankAtTheWordOffset()
        {
            Assert.True(Run("Write", "<write segment=\"1\" offset=\"0\" data=\"300833B2DDD90140\"/>" +
                                     "<write segment=\"3\" offset=\"2\" data=\"CAFE\"/>" +
                                     "<write segment=\"2\" offset=\"1\" data=\"BEEF\"/>"));
            Assert.Equal("300833B2DDD90140", Given.Tag("Write")["bank1"]);
            // Offsets count 16-bit words. Offset 2 puts CAFE at byte 4 of the empty user bank, and
            // the stub pads bytes 0 to 3 with zeros, giving 00000000CAFE. Offset 1 in bank 2
            // likewise gives 0000BEEF.
            Assert.Equal("00000000CAFE", Given.Tag("Write")["bank3"]);
            Assert.Equal("0000BEEF", Given.Tag("Write")["bank2"]);
        }

        [Fact]
        public void SetPasswordSetsTheKillPasswordForType1AndTheAccessPasswordOtherwise()
        {
            Assert.True(Run("SetPassword", "<setpassword type=\"1\" password=\"11223344\"/><setpassword type=\"2\" password=\"55667788\"/>"));
            // Bank 0 holds the kill password in bytes 0-3 and the access password in bytes 4-7, so
            // the two passwords appear side by side.
            Assert.Equal("1122334455667788", Given.Tag("SetPassword")["bank0"]);
        }

        [Fact]
        public void LockAppliesTheLockActionWithTheAccessPassword()
        {
            // lock_action 7 is the eighth LOCK_ACTION, ACCESS_PASSWORD_LOCKED. The stub splits the
            // name at its second underscore into area and state. The password must match the
            // access password set just before.
            Assert.True(Run("Lock", "<setpassword type=\"2\" password=\"55667788\"/><lock password=\"55667788\" lock_action=\"7\"/>"));
            Assert.Equal("LOCKED", Given.Tag("Lock")["lock.ACCESS_PASSWORD"]);
        }

        [Fact]
        public void UnlockAppliesTheUnlockAction()
        {
            // lock_action 6 is UNLOCK_ACTION EPC_MEMORY_WRITEABLE; 00000000 matches the zero
            // access password of a new tag.
            Assert.True(Run("Unlock", "<unlock password=\"00000000\" lock_action=\"6\"/>"));
            Assert.Equal("WRITEABLE", Given.Tag("Unlock")["lock.EPC_MEMORY"]);
        }

        [Theory]
        [InlineData(14, 4, "14,15,16,17")]
        [InlineData(16, 2, "16,17")]
        public void BlockPermalockLocksTheUserBlocksAcrossGroups(int startBlock, int blockCount, string lockedBlocks)
        {
            string printer = "Permalock" + startBlock;
            // Blocks come in groups of 16. Starting at 14 with a count of 4 sets blocks 14 and 15
            // in group 0 and blocks 16 and 17 in group 1. Starting at 16 touches group 1 only.
            Assert.True(Run(printer, "<lock password=\"00000000\" block=\"yes\" startbock=\"" + startBlock + "\" blockcount=\"" + blockCount + "\"/>"));
            Assert.Equal(lockedBlocks, Given.Tag(printer)["permalocked.USER_BANK"]);
        }

        [Fact]
        public void KillTagKillsWithTheKillPassword()
        {
            Assert.True(Run("Kill", "<setpassword type=\"1\" password=\"11223344\"/><killtag password=\"11223344\"/>"));
            Assert.Equal("yes", Given.Tag("Kill")["killed"]);
        }

        [Fact]
        public void TheEncoderConnectsAgainAfterADisconnect()
        {
            // ZebraSDK is driven directly: Disconnect returns true because a link was up, and the
            // second connect must give a working encoder again.
            ZebraSDK sdk = new ZebraSDK(new TaggedEventLog(Given.Log, "EncodeStepTests", 50));
            Assert.True(sdk.ConnectToEncoder(0, "Reconnect", true));
            Assert.True(sdk.Disconnect());
            Assert.True(sdk.ConnectToEncoder(0, "Reconnect", true));
            Assert.True(sdk.WriteEPC("ABCD"));
            Assert.Equal("ABCD", Given.Tag("Reconnect")["bank1"]);
        }

        [Fact]
        public void AFailingStepStopsTheJob()
        {
            // The kill password of a new tag is zero, so killtag with 12345678 fails. The job then
            // returns false, the last write never runs, and bank 1 keeps AAAA.
            Assert.False(Run("Stop", "<write segment=\"1\" offset=\"0\" data=\"AAAA\"/><killtag password=\"12345678\"/>" +
                                     "<write segment=\"1\" offset=\"0\" data=\"BBBB\"/>"));
            Assert.Equal("AAAA", Given.Tag("Stop")["bank1"]);
        }

        [Theory]
        [InlineData("<setpassword type=\"2\" password=\"XY112233\"/>")]                // not hex
        [InlineData("<lock password=\"12345678\" lock_action=\"7\"/>")]                // wrong password
        [InlineData("<format segment=\"1\"/>")]                                       // unknown element
        [InlineData("<write segment=\"1\" data=\"ABCD\"/>")]                           // no offset
        public void ABadStepFailsTheJob(string step)
        {
            // All cases share the printer name Bad; each case has a single step, and that step has
            // to make the job fail.
            Assert.False(Run("Bad", step));
        }
    }
}
