/*
 * Declares a bit mask for choosing which log output is produced and the logging contract that
 * takes such masks. The high bits pick message categories and debugger handling, and the low
 * sixteen bits, DetailInfoA to DetailInfoP, pick finer detail channels.
 */
using System;
namespace QuaneRo
{
	[Flags]
	public enum OEventLogMaskBit : uint
	{
		Errors = 2147483648u,
		Warnings = 1073741824u,
		Info = 536870912u,
		DetailInfo = 268435456u,
		DetailInfoA = 1u,
		DetailInfoB = 2u,
		DetailInfoC = 4u,
		DetailInfoD = 8u,
		DetailInfoE = 16u,
		DetailInfoF = 32u,
		DetailInfoG = 64u,
		DetailInfoH = 128u,
		DetailInfoI = 256u,
		DetailInfoJ = 512u,
		DetailInfoK = 1024u,
		DetailInfoL = 2048u,
		DetailInfoM = 4096u,
		DetailInfoN = 8192u,
		DetailInfoO = 16384u,
		DetailInfoP = 32768u,
		SendToDebugger = 134217728u,
		WaitForDebugger = 8388608u,
		WaitForDebuggerAndBreak = 4194304u,
		/// <summary>
		/// Union of Errors, Warnings and Info: 2147483648 + 1073741824 + 536870912 = 3758096384.
		/// </summary>
		Default = 3758096384u,
		/// <summary>
		/// Default plus SendToDebugger: 3758096384 + 134217728 = 3892314112.
		/// </summary>
		DefaultWithDebugOutput = 3892314112u,
		All = 4294967295u
	}
	public interface SeagullLogInterface
	{
		void LogError(string messsage, string callerName);
		void LogWarn(string message, string callerName);
		void LogInfo(string message, string callerName);
		void LogInfoDbg(string message, string callerName);
		void LogInfo(string message, OEventLogMaskBit maskBit, string callerName);
		void LogInfoDbg(string message, OEventLogMaskBit maskBit, string callerName);
		bool IsLogEnabled(OEventLogMaskBit maskBit);
		bool IsBaseLog();
		SeagullLogInterface GetBaseLog();
	}
}
