/*
 * Debug and trace helpers that prefix messages with the local time, the current thread's name and
 * the calling method, which is found through stack frames. Calls to any member marked
 * [Conditional("DEBUG")] are dropped by the compiler unless DEBUG is defined where they are made.
 * WriteTrace has no such mark and hands its line to System.Diagnostics.Trace. PerformWriteLine
 * filters messages by CurrentLogLevel and by the module the first method comes from, using the two
 * Show flags.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace MelbeBex.Common
{
	internal class CSDebug
	{
		/// <summary>
		/// Each loglevels array is optional: only its first element is read, and an empty array
		/// gives Normal.
		/// </summary>
		[Conditional("DEBUG")]
		public static void WriteLine(StackFrame frame, string message, params LogLevels[] loglevels)
		{
			LogLevels loglevel = loglevels.Length > 0 ? loglevels[0] : LogLevels.Normal;
		
		}

		[Conditional("DEBUG")]
		public static void WriteLine(string message, params LogLevels[] loglevels)
		{
			LogLevels loglevel = loglevels.Length > 0 ? loglevels[0] : LogLevels.Normal;
			// Frame 0 is this method, so frame 1 is whoever called WriteLine.
			StackFrame[] stackFrames = new StackTrace().GetFrames();
			MethodBase method = stackFrames[1].GetMethod();

			// When the caller is named debugMessage and its own caller is ciDebug, the method
			// returns at once; the length check guards the read of frame 2.
			if (method.Name == "debugMessage" && stackFrames.Length > 2)
			{
				MethodBase ciDebugBase = stackFrames[2].GetMethod();
				if (ciDebugBase.Name == "ciDebug")
				{
					return;
				}
			}
		}

		[Conditional("DEBUG")]
		public static void WriteLine(params LogLevels[] loglevels)
		{
			LogLevels loglevel = loglevels.Length > 0 ? loglevels[0] : LogLevels.Normal;
		}

		[Conditional("DEBUG")]
		public static void WriteCalledByLine(string message, params LogLevels[] loglevels)
		{
			LogLevels loglevel = loglevels.Length > 0 ? loglevels[0] : LogLevels.Normal;

			StackTrace stackTrace = new StackTrace();

		}

		[Conditional("DEBUG")]
		public static void WriteCalledByLine(params LogLevels[] loglevels)
		{
			LogLevels loglevel = loglevels.Length > 0 ? loglevels[0] : LogLevels.Normal;

			StackTrace stackTrace = new StackTrace();

		}

		[Conditional("DEBUG")]
		public static void Write(string message)
		{
			StackTrace t = new StackTrace();
			// Frame 1 is the method that called Write; its ReflectedType and Name form the
			// Type.Method tag.
			StackFrame frame = t.GetFrame(1);
			MethodBase method = frame.GetMethod();
            message = DateTime.Now.ToLongTimeString() + " [" + ThreadName + "] [" + method.ReflectedType.Name + "." + method.Name + "] " + message;
		}

		[Conditional("DEBUG")]
		public static void WriteLineIf(bool condition, string message, params LogLevels[] loglevels)
		{
			if (condition)
			{
				LogLevels loglevel = loglevels.Length > 0 ? loglevels[0] : LogLevels.Normal;
				StackFrame frame = new StackTrace().GetFrame(1);
				MethodBase method = frame.GetMethod();
			}
		}

        #region LogLevels enum
        /// <summary>
		/// Loglevels to be used with overrloaded WriteLine methods
		/// </summary>
		public enum LogLevels
		{
			/// <summary>
			/// Nothing to be logged
			/// </summary>
			None,
			/// <summary>
			/// Few messages
			/// </summary>
			Low,
			/// <summary>
			/// Normal amount of messages
			/// </summary>
			Normal,
			/// <summary>
			/// Lots of messages
			/// </summary>
			High,
			/// <summary>
			/// Alot of messages
			/// </summary>
			Extreme,
		}
        #endregion LogLevels enum

        /// <summary>
        /// A message passes PerformWriteLine when this value is at least the message's level. With
        /// Normal, Low and Normal pass but High and Extreme do not, and a message at None always
        /// passes.
        /// </summary>
        public static LogLevels CurrentLogLevel = LogLevels.Normal;

		/// <summary>
		/// Both flags are checked against the module file name of the first method, for names
		/// starting with diagnosis or Main in any case.
		/// </summary>
		public static bool ShowOutputFromDiagnosisDll = true;
		public static bool ShowOutputFromMainexe = true;
        private static string ThreadName
        {
            get
            {
                // Any thread without a name, main or not, is reported as MainThread.
                if(Thread.CurrentThread.Name != null)
                {
                    return Thread.CurrentThread.Name;
                }
                else
                {
                    return "MainThread";
                }
            }
        }

		[Conditional("DEBUG")]
		private static void PerformWriteLine(string message, LogLevels loglevel, params MethodBase[] methods)
		{
			if (CurrentLogLevel >= loglevel && methods.Length > 0)
			{
				string dll = methods[0].Module.Name;
				if (dll.StartsWith("diagnosis", StringComparison.OrdinalIgnoreCase) && !ShowOutputFromDiagnosisDll)
				{
					return;
				}

				if (dll.StartsWith("Main", StringComparison.OrdinalIgnoreCase) && !ShowOutputFromMainexe)
				{
					return;
				}

				string tmp = DateTime.Now.ToLongTimeString() + " [" + dll + "] [" + ThreadName + "] ["
					+ methods[0].ReflectedType.Name + "." + methods[0].Name + "] ";
				// A second method adds a called-by tag, giving time, module, thread, Type.Method,
				// then called by: Type.Method, then the text.
				if (methods.Length > 1)
				{
					tmp += "called by: [" + methods[1].ReflectedType.Name + "." + methods[1].Name + "] ";
				}
				message = tmp + message;
			}
		}

		
        /// <summary>
        /// Method to trace text 
        /// </summary>
        /// <param name="message"></param>
        public static void WriteTrace( string message)
        {
            // Trace.WriteLine is itself conditional on TRACE, so this line is emitted only from
            // builds that define TRACE.
            System.Diagnostics.Trace.WriteLine(DateTime.Now.ToLongTimeString() + " [" + ThreadName + "] " + message);
        }

	}
}
