using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace IBM.Data.Prireria
{
	/// <summary>
	/// The provider's tracer, off unless the environment variable PRIRERIA_TRACE gives a level above
	/// 0 and PRIRERIA_TRACEFILE a file. Level 1 writes the entry and exit of members, level 2 their
	/// arguments too, and above level 2 an argument that implements IInternalTrace dumps its
	/// variables.
	/// </summary>
	internal sealed class IfxTrace
	{
		internal static int envTraceLevel;
		private static string envTraceFile;
		private static readonly IfxTrace instance = new IfxTrace();
		private static readonly object fileLock = new object();

		private IfxTrace()
		{
		}

		/// <summary>
		/// The tracer, or null when tracing is off. The environment is read on each call.
		/// </summary>
		internal static IfxTrace GetIfxTrace()
		{
			int.TryParse(Environment.GetEnvironmentVariable("PRIRERIA_TRACE"), out envTraceLevel);
			envTraceFile = Environment.GetEnvironmentVariable("PRIRERIA_TRACEFILE");
			return ((envTraceLevel > 0) && !string.IsNullOrEmpty(envTraceFile)) ? instance : null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void ApiEntry(params object[] args)
		{
			Write("Entry", args);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void ApiExit()
		{
			Write("Exit", null);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void FuncEntry(params object[] args)
		{
			Write("Function entry", args);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void FuncExit()
		{
			Write("Function exit", null);
		}

		/// <summary>
		/// Writes what happens to the member two frames up, the one that called the tracer.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void Write(string what, object[] args)
		{
			MethodBase method = new StackFrame(2, false).GetMethod();
			WriteToFile(what + ": " + method.DeclaringType.Name + "." + method.Name);
			if ((args == null) || (envTraceLevel < 2))
				return;
			foreach (object arg in args)
			{
				WriteToFile("        " + GetStringValue(arg));
				IInternalTrace internalTrace = arg as IInternalTrace;
				if (internalTrace != null)
					internalTrace.TraceMe();
			}
		}

		internal static void WriteToFile(string text)
		{
			lock (fileLock)
			{
				File.AppendAllText(envTraceFile, text + Environment.NewLine);
			}
		}

		internal static string GetStringValue(object value)
		{
			return (value == null) ? "null" : value.ToString();
		}
	}
}
