using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Ffmpeg {
	static internal class FfmpegRunner {
		#region Constants
		const string CommandPathRelative = "\\Binaries\\ffmpeg.exe";
		#endregion

		#region Public Methods

		/// <summary>
		/// Starts FFmpeg process with the specified argument
		/// </summary>
		/// <param name="arguments">FFmpeg Process argument</param>
		public static Process StartProcess(string arguments, bool redirect = false) {
			if (!IsEnabled ())
				throw new Exception ("Reverse Engineering detected: Ffmpeg has changed..");

			var process = new Process ();

			// Exe file name
			string currExeLoc = Process.GetCurrentProcess ().MainModule.FileName;
			string installDirectory = Path.GetDirectoryName (currExeLoc);
			process.StartInfo.FileName = installDirectory + CommandPathRelative;

			// Arguments
			process.StartInfo.Arguments = arguments;

			// Hide the window
			process.StartInfo.CreateNoWindow = true;

			// Let us manage the window
			process.StartInfo.UseShellExecute = false;

			// See the output
			process.StartInfo.RedirectStandardOutput = true;

			// See the Errors and output
			process.StartInfo.RedirectStandardError = redirect;

			// Wait for ffmpeg to exit
			process.Exited += FfmpegOnExited;

			// Start the process
			process.Start ();

			return process;
		}

		private static void FfmpegOnExited(object sender, EventArgs eventArgs)
		{
			ValmeTec.Devel.LogInfo ("Ffmpeg exited");
		}

		/// <summary>
		/// Starts FFmpeg process and returns the output as string
		/// </summary>
		/// <param name="arguments">FFmpeg Process argument</param>
		/// <returns>String output from the FFmpeg process</returns>
		public static string ReadOutput(string arguments, bool redirectError=false) {
			// Read what it outputs with StandardError. And we want to return it and
			// do something with it.
			var process = StartProcess (arguments, redirectError);

			// Get the output of the process
			return redirectError ? process.StandardError.ReadToEnd() : process.StandardOutput.ReadToEnd();
		}

		/// <summary>
		/// Gets the duration of the video
		/// </summary>
		/// <param name="videoPath">Video Path.</param>
		public static TimeSpan GetDuration(string videoPath) {
			// Ffmpeg prints the duration to stderr, so read it from there.
			string output = ReadOutput (string.Format ("-i \"{0}\"", videoPath), true);

			// By default, return an empty value
			var duration = TimeSpan.MaxValue;

			var durationRegex = new Regex("[D|d]uration:.((\\d|:|\\.)*)",RegexOptions.Compiled);
			var matchDuration = durationRegex.Match(output);

			//If there was a match, calculate the durationRegex
			if (matchDuration.Success) {
				var durationText = matchDuration.Groups [1].Value;
				// Split them into hh,mm,ss,ms
				var durationArray = durationText.Split(':','.');

				if (durationArray.Length == 4)
				{
					duration = new TimeSpan (0, Convert.ToInt16 (durationArray [0]),     // Hour
						Convert.ToInt16 (durationArray [1]), // Minute
						Convert.ToInt16 (durationArray [2]), // Second
						Convert.ToInt16 (durationArray [3]) * 10);  // Hundredths of a second, in milliseconds
				}

			}

			return duration;
		}

		/// <summary>
		/// Gets a screenshot of the video at 20 seconds
		/// </summary>
		/// <param name="videoPath">Video Path.</param>
		/// <param name="duration">Video duration.</param>
		public static string GetScreenshot(string videoPath, TimeSpan duration) {
			// Ask ffmpeg to capture a screenshot at 20 seconds
			string filePath;

			// Filename collision is possible but very rare
			filePath = System.IO.Path.GetTempFileName() + ".jpg";

			string arguments = string.Format ("-i \"{0}\" -ss 0:20 -vframes 1 \"{1}\"", videoPath, filePath);

			// Run FFmpeg
			ReadOutput (arguments, false);

			return filePath;
		}

		/// <summary>
		/// Whether FFmpeg may be started
		/// </summary>
		public static bool IsEnabled() {
			return true;
		}
		#endregion
	}
}
