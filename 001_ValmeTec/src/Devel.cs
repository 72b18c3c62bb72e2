using System;
using System.IO;
using System.Threading.Tasks;

namespace ValmeTec {
	
	public class Devel {
		static string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeTec", "ValmeTec.log");
		/// <summary>
		/// Read once at type load; file logging stays off until the file exists then or
		/// CreateLogFile runs.
		/// </summary>
		static bool isFileLoggingEnabled = File.Exists(logFile);
		static readonly object _logFileLock = new object();
		
		/// <summary>
		/// Creates the log file and enables file logging.
		/// </summary>
		public static void CreateLogFile()
		{
			if (!File.Exists(logFile)) {
				// Dispose releases the handle at once so the appends can open the file.
				File.Create(logFile).Dispose();
			}
			isFileLoggingEnabled = true;
		}
		
		/// <summary>
		/// Dump stack trace.
		/// </summary>
		public static void DumpStackTrace()
		{
			LogInfo(Environment.StackTrace);
		}
		
		/// <summary>
		/// Log the specified text.
		/// </summary>
		/// <param name="text">Text.</param>
		public static void LogInfo(string text)
		{
			logText(text);
		}
		
		static void logText(string text, params object[] formatArgs)
		{
			// Any text with braces is a format string here, so unbalanced braces make
			// string.Format throw on the caller's thread.
			logText(string.Format(text, formatArgs));
		}
		
		static void logText(string text)
		{
			// Each call queues its own task, so the lock only stops writes from overlapping; it
			// does not keep lines in call order, and a message can be lost if the process exits
			// first.
			Task.Run(() => {
				lock (_logFileLock) {
					if (isFileLoggingEnabled) {
						// DateTime.Now is read inside the task, so the timestamp is when the line
						// is written, not when it was logged.
						var logLine = string.Format("{0}  {1}\r\n", DateTime.Now, text);
						try {
							File.AppendAllText(logFile, logLine);
						} catch (Exception) {
							// Fallback to putting log in %TMP% directory.
							try {
								// For this path GetFileName gives "ValmeTec.log", so the fallback
								// writes to that name in the temporary folder.
								var fileName = Path.GetFileName(logFile) ?? "ValmeTecLog.txt";
								File.AppendAllText(Path.Combine(Path.GetTempPath(), fileName), logLine);
							} catch (Exception) {
							}
						}
					}
				}
			});
		}
		
		/// <summary>
		/// Logs error to log file.
		/// </summary>
		/// <param name="ex">Exception.</param>
		/// <param name="errorText">Error text.</param>
		/// <param name="formatArgs">Format arguments.</param>
		public static void LogError(Exception ex, string errorText, params object[] formatArgs)
		{
			// The exception is logged before the message, as two separate tasks.
			logText(ex.ToString());
			logText(errorText, formatArgs);
		}
		
		/// <summary>
		/// Logs warning to log file.
		/// </summary>
		/// <param name="ex">Exception.</param>
		/// <param name="errorText">Error text.</param>
		/// <param name="formatArgs">Format arguments.</param>
		public static void LogWarning(Exception ex, string errorText, params object[] formatArgs)
		{
			logText(ex.ToString());
			logText(errorText, formatArgs);
		}
		
		/// <summary>
		/// Logs info to log file.
		/// </summary>
		/// <param name="text">Text.</param>
		/// <param name="formatArgs">Format arguments.</param>
		public static void LogInfo(string text, params object[] formatArgs)
		{
			logText(text, formatArgs);
		}
		
		public static void DebuggerBreak()
		{
		}
		
		public static bool IsDebuggerAttached()
		{
			return false;
		}
	}	
}
