/*
 * Starts the built program under Mono through Given.StartProgram and talks over its named pipes
 * with Driver's Send. Send writes a header and a NUL-terminated UTF-8 payload, then reads one
 * reply header and returns its error code as a number and a name. Each test has its own pipe name
 * and log folder, so programs started by different tests do not meet. Waits for exit are bounded,
 * and log text is found by polling the program's log folder with Given.ProgramLogged.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seagull.Pipes;
using Xunit;
using static Driver.Driver;

namespace ZSmartCardToZXP7.Managed.Tests
{
    /// <summary>
    /// The jobs of JOBS.md that need the whole program: the built program under Mono, or its pipe
    /// classes, over real pipes.
    /// </summary>
    public class ProgramTests
    {
        private const string WriteEpc = "<write segment=\"1\" offset=\"0\" data=\"ABCD\"/>";

        [Fact]
        public void EncoderChannelServesJobsUntilEncodeAndShutdown()
        {
            using (Process program = Given.StartProgram("Job1", "exec PROGRAM /n Job1Pipe"))
            using (NamedPipeClientStream pipe = Given.Connect("Job1Pipe"))
            {
                Assert.Equal("0 NoError", Send(pipe, "Encode", Given.Job("Job1", WriteEpc)));
                Assert.Equal("ABCD", Given.Tag("Job1")["bank1"]);
                // An unknown step element, truncated XML and a wrong root element all give
                // EncodingXMLSyntaxError, and the pipe stays open for the next message.
                Assert.Equal("200003 EncodingXMLSyntaxError", Send(pipe, "Encode", Given.Job("Job1", "<format/>")));
                Assert.Equal("200003 EncodingXMLSyntaxError", Send(pipe, "Encode", "<zsdk_job><printer"));
                Assert.Equal("200003 EncodingXMLSyntaxError", Send(pipe, "Encode", "<job/>"));
                // KeepAlive is refused on an encoder pipe; it is answered only on the control
                // pipe.
                Assert.Equal("200002 ActionNotSupported", Send(pipe, "KeepAlive", ""));
                // EncodeAndShutdown still encodes and replies NoError, then the program exits by
                // itself.
                Assert.Equal("0 NoError", Send(pipe, "EncodeAndShutdown", Given.Job("Job1", WriteEpc)));
                Assert.True(program.WaitForExit(10000));
            }
        }

        [Fact]
        public async Task APayloadIsReadWholeAndAnOversizedOneEndsTheChannel()
        {
            using (Process program = Given.StartProgram("Wire", "exec PROGRAM /n WirePipe"))
            using (NamedPipeClientStream pipe = Given.Connect("WirePipe"))
            {
                // The header announces the whole payload, trailing NUL included. Only 10 bytes
                // come first and the rest follows after 500 ms, so the reply shows the server
                // waited for all of it.
                byte[] payload = Encoding.UTF8.GetBytes(Given.Job("Wire", WriteEpc) + "\0");
                pipe.Write(Header((uint)payload.Length), 0, 16);
                pipe.Write(payload, 0, 10);
                pipe.Flush();
                Thread.Sleep(500);
                pipe.Write(payload, 10, payload.Length - 10);
                byte[] reply = new byte[16];
                Task<int> read = pipe.ReadAsync(reply, 0, 16);
                // WhenAny returns the read task itself only if the reply arrived within 10 s.
                Assert.Same(read, await Task.WhenAny(read, Task.Delay(10000)));
                Assert.Equal(new byte[4], reply.Skip(12));   // error code 0, NoError
                Assert.Equal("ABCD", Given.Tag("Wire")["bank1"]);

                // A header announcing uint.MaxValue bytes makes the program close the channel:
                // Read returns 0 at end of stream, and the program exits with code 0.
                pipe.Write(Header(uint.MaxValue), 0, 16);
                Assert.Equal(0, pipe.Read(reply, 0, 16));
                Assert.True(program.WaitForExit(10000));
                Assert.Equal(0, program.ExitCode);
            }
        }

        /// <summary>
        /// Builds the header alone, with the error code left unset, so a test can send a payload
        /// that differs from the announced size.
        /// </summary>
        private static byte[] Header(uint payloadSize)
        {
            PipeMessageHeader header = new PipeMessageHeader();
            header.IsValid = true;
            header.MessageId = PipeMessageID.Encode;
            header.PayloadSize = payloadSize;
            return header.GetRawBytes();
        }

        [Fact]
        public void ClientHangUpEndsTheEncoderChannel()
        {
            // The server runs inside the test process; the client connects and disposes at once,
            // and Join(10000) has to report that the message thread ended.
            ZSmartCardToZXP7Server server = new ZSmartCardToZXP7Server(Given.Log, "HangUpPipe");
            server.OnActivity += () => { };
            Assert.True(server.CreateServerPipe());
            Assert.True(server.StartProcessMessageThread());
            Given.Connect("HangUpPipe").Dispose();
            Assert.True(server.Join(10000));
        }

        [Fact]
        public void ControlChannelAddsEncoderChannelsAndShutsThemAllDown()
        {
            // /c makes Job3Control a control pipe; the AddEncoder payload names the encoder pipe
            // to create.
            using (Process program = Given.StartProgram("Job3", "exec PROGRAM /n Job3Control /c"))
            using (NamedPipeClientStream control = Given.Connect("Job3Control"))
            {
                Assert.Equal("0 NoError", Send(control, "AddEncoder", "Job3"));
                using (NamedPipeClientStream encoder = Given.Connect("Job3"))
                {
                    Assert.Equal("0 NoError", Send(encoder, "Encode", Given.Job("Job3", WriteEpc)));
                    Assert.Equal("ABCD", Given.Tag("Job3")["bank1"]);
                    // An empty name gives 200004, and a name whose pipe already exists gives
                    // 200005.
                    Assert.Equal("200004 AddEncoderNotEnoughParamenters", Send(control, "AddEncoder", ""));
                    Assert.Equal("200005 AddEncoderPipeNotCreated", Send(control, "AddEncoder", "Job3"));
                    Assert.Equal("0 NoError", Send(control, "KeepAlive", ""));
                    Assert.Equal("0 NoError", Send(control, "Shutdown", ""));
                    // After Shutdown the encoder pipe is closed too, so a read returns 0.
                    Assert.Equal(0, encoder.Read(new byte[1], 0, 1));
                }
                Assert.True(program.WaitForExit(10000));
            }
        }

        [Theory]
        [InlineData("/c /n", "MissingFieldException value after /n for pipe name")]
        [InlineData("/c", "Missing pipe name")]
        public void BadCommandLineLogsAnErrorAndExits(string arguments, string error)
        {
            // The argument lengths 5 and 2 give the log folders Job45 and Job42.
            string name = "Job4" + arguments.Length;
            using (Process program = Given.StartProgram(name, "exec PROGRAM " + arguments))
            {
                Assert.True(program.WaitForExit(10000));
                Assert.True(Given.ProgramLogged(name, error));
            }
        }

        [Fact]
        public void FifteenIdleMinutesShutTheProgramDown()
        {
            // faketime runs the program's clock 60 times faster: 15 minutes pass in 15 s.
            Stopwatch clock = Stopwatch.StartNew();
            using (Process program = Given.StartProgram("Job5", "exec faketime -f \"+0 x60\" PROGRAM /n Job5Pipe"))
            {
                Assert.True(program.WaitForExit(90000));
                // At 60 times speed the 15 idle minutes take about 15 s. The 12 s lower bound
                // shows the program did not quit at once; the upper bound is the wait limit.
                Assert.InRange(clock.ElapsedMilliseconds, 12000, 90000);
                Assert.True(Given.ProgramLogged("Job5", "All pipes were idle for 15 minutes. Shutting down server"));
            }
        }

        [Fact]
        public void ParentExitShutsTheProgramDown()
        {
            // The shell is the program's parent: it starts the program in the background, sleeps 2
            // s and exits. The program is then expected to log that the spooler has exited and to
            // end.
            using (Process parent = Given.StartProgram("Job6", "PROGRAM /n Job6Pipe & sleep 2"))
            {
                Assert.True(parent.WaitForExit(10000));
                Assert.True(Given.ProgramLogged("Job6", "Spooler has exited. Starting the shutdown process"));
                Assert.True(Given.ProgramLogged("Job6", "ZSmartCardToZXP7.Managed Exiting"));
            }
        }
    }
}
