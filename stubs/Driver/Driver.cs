// Stand-in for the card-printer driver: it starts ZSmartCardToZXP7.Managed.exe (built beside it)
// as its own child, sends messages to the program's pipes and prints each reply's error code.
//
//   Driver.exe [--wait SECONDS] PROGRAM-ARGUMENTS... [-- PIPE MESSAGE-ID PAYLOAD]...
//
// MESSAGE-ID is a PipeMessageID name or a number. PAYLOAD is text, or @FILE for a file's text;
// either is sent as UTF-8 with one trailing NUL. After the messages it waits up to SECONDS (default
// 0) for the program to exit, then exits itself, and the program sees its parent gone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using Seagull.Pipes;

namespace Driver
{
    public class Driver
    {
        static int Main(string[] args)
        {
            int waitSeconds = 0;
            if (args.Length > 1 && args[0] == "--wait")
            {
                waitSeconds = int.Parse(args[1]);
                args = args.Skip(2).ToArray();
            }
            int separator = Array.IndexOf(args, "--");
            string[] programArgs = separator < 0 ? args : args.Take(separator).ToArray();
            string[] messages = separator < 0 ? new string[0] : args.Skip(separator + 1).ToArray();

            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZSmartCardToZXP7.Managed.exe");
            Process child = Process.Start(new ProcessStartInfo(program, string.Join(" ", programArgs.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false
            });
            Console.WriteLine("Started ZSmartCardToZXP7.Managed.exe " + string.Join(" ", programArgs) + ", process id " + child.Id);

            Dictionary<string, NamedPipeClientStream> pipes = new Dictionary<string, NamedPipeClientStream>();
            for (int i = 0; i + 2 < messages.Length; i += 3)
            {
                string pipeName = messages[i];
                if (!pipes.ContainsKey(pipeName))
                {
                    pipes[pipeName] = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                    pipes[pipeName].Connect(10000);
                }
                Console.WriteLine(pipeName + " " + messages[i + 1] + ": " + Send(pipes[pipeName], messages[i + 1], messages[i + 2]));
            }

            if (child.WaitForExit(waitSeconds * 1000))
            {
                Console.WriteLine("ZSmartCardToZXP7.Managed.exe exited with code " + child.ExitCode);
            }
            foreach (NamedPipeClientStream pipe in pipes.Values)
            {
                pipe.Dispose();
            }
            return 0;
        }

        public static string Send(Stream pipe, string messageId, string payloadText)
        {
            string text = payloadText.StartsWith("@") ? File.ReadAllText(payloadText.Substring(1)) : payloadText;
            byte[] payload = Encoding.UTF8.GetBytes(text + "\0");

            PipeMessageHeader request = new PipeMessageHeader();
            request.IsValid = true;
            request.MessageId = (PipeMessageID)Enum.Parse(typeof(PipeMessageID), messageId);
            request.PayloadSize = (uint)payload.Length;
            request.ErrorCode = PipeErrorCode.NoError;
            pipe.Write(request.GetRawBytes(), 0, request.GetRequiredRawBufferLength());
            pipe.Write(payload, 0, payload.Length);
            pipe.Flush();

            byte[] replyBytes = new byte[request.GetRequiredRawBufferLength()];
            int received = 0;
            int count;
            while (received < replyBytes.Length && (count = pipe.Read(replyBytes, received, replyBytes.Length - received)) > 0)
            {
                received += count;
            }
            PipeMessageHeader reply = new PipeMessageHeader();
            reply.SetFromRawBytes(replyBytes);
            return reply.IsValid ? (int)reply.ErrorCode + " " + reply.ErrorCode : "no reply";
        }
    }
}
