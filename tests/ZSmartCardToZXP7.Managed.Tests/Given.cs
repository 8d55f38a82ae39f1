using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using QuaneRo;

namespace ZSmartCardToZXP7.Managed.Tests
{
    /// <summary>
    /// What the tests share: one temporary folder for the simulated tags, Mono's registry and event
    /// logs, the test process's log, and the built program started under Mono.
    /// </summary>
    static class Given
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "zxp7-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly OEventLogM Log = new OEventLogM();
        public static readonly string MaskKey = @"Software\Seagull Scientific\Drivers\DebugLogMasks";

        static Given()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("ZXPSC_TAG_DIR", Folder);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "log"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            // The program started by the tests logs everything.
            using (RegistryKey masks = Registry.LocalMachine.CreateSubKey(MaskKey))
            {
                masks.SetValue("Seagull ZSmartCardToZXP7.Managed", new OEventLogMask(OEventLogMaskBit.All).AsInt);
            }
            Log.InitLogging("ZSmartCardToZXP7.Managed.Tests", new OEventLogMask(OEventLogMaskBit.Default));
        }

        public static string Job(string printer, string steps, int portType = 0, int readerConnectPerCard = 1)
        {
            return "<zsdk_job><printer port_type=\"" + portType + "\" port_address=\"" + printer +
                   "\" uhfEncodeMode_ReaderConnectPerCard=\"" + readerConnectPerCard + "\"/>" + steps + "</zsdk_job>";
        }

        public static Dictionary<string, string> Tag(string printer)
        {
            return File.ReadAllLines(Path.Combine(Folder, "tag_" + printer + ".txt"))
                       .ToDictionary(line => line.Split('=')[0], line => line.Split('=')[1]);
        }

        /// <summary>
        /// Starts the built program under Mono, with its event log in a folder of its own.
        /// </summary>
        public static Process StartProgram(string name, string command)
        {
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZSmartCardToZXP7.Managed.exe");
            ProcessStartInfo start = new ProcessStartInfo("sh", "-c '" + command.Replace("PROGRAM", "mono \"" + program + "\"") + "'");
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Folder, name);
            return Process.Start(start);
        }

        /// <summary>
        /// Waits up to 20 s for a record that holds the text in the program's log.
        /// </summary>
        public static bool ProgramLogged(string name, string text)
        {
            for (int tries = 0; tries < 100; tries++, Thread.Sleep(200))
            {
                string folder = Path.Combine(Folder, name);
                if (Directory.Exists(folder) && Directory.GetFiles(folder, "*.log", SearchOption.AllDirectories)
                                                        .Any(file => File.ReadAllText(file).Contains(text)))
                {
                    return true;
                }
            }
            return false;
        }

        public static NamedPipeClientStream Connect(string pipeName)
        {
            NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            pipe.Connect(10000);
            return pipe;
        }
    }
}
