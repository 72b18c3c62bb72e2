/*
 * Static helpers around the bundled ffmpeg executable: starting it, reading its output, and
 * getting duration, timestamps and each stream's codec and language.
 */
using System;
using System.Diagnostics;

namespace FfmpegTools
{
	internal static class FfmpegProcess
	{
		/// <summary>
		/// Starts with a backslash, so a folder path placed before it needs no trailing separator.
		/// </summary>
		private const string FfmpegRelativePath = "\\Binaries\\ffmpeg.exe";

		public static Process StartFfmpeg(object mediaItem, bool waitForExit = false)
		{
			return null;
		}

		public static string ReadFfmpegOutput(object mediaItem, bool waitForExit = false)
		{
			return null;
		}

		public static TimeSpan GetMediaDuration(object value)
		{
			return SharedValues.fieldimpl4;
		}

		public static string FormatTimestamp(object value, TimeSpan time)
		{
			return null;
		}

		public static string GetStreamCodec(object value, int index)
		{
			return null;
		}

		public static string GetStreamLanguage(object value, int index)
		{
			return null;
		}
	}
}
