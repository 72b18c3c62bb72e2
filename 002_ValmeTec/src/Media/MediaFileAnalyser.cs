/*
 * Holds a fixed table of subtitle formats, built once when the class is first used, next to entry
 * points that take a MediaItem.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using ValmeTec.Types;

namespace ValmeTec.Media
{
	public static class MediaFileAnalyser
	{
		/// <summary>
		/// Keyed by file extension; StringDictionary stores keys in lowercase, so lookups ignore
		/// case.
		/// </summary>
		private static StringDictionary subtitleFormats;

		public static string GetMediaFileDetailsAsJson(MediaItem mediaItem)
		{
			return null;
		}

		public static List<TrackModel> ScanTracks(MediaItem mediaItem)
		{
			return null;
		}

		public static bool IsPropertyExist(object settings, string name)
		{
			return true;
		}

		static MediaFileAnalyser()
		{
			StringDictionary stringDictionary = new StringDictionary();
			AddSubtitleFormat(stringDictionary, "srt", "SRT");
			AddSubtitleFormat(stringDictionary, "sbv", "SBV");
			AddSubtitleFormat(stringDictionary, "idx", "IDX");
			AddSubtitleFormat(stringDictionary, "ass", "ASS");
			AddSubtitleFormat(stringDictionary, "ssa", "SSA");
			subtitleFormats = stringDictionary;
		}

		/// <summary>
		/// Add throws on a repeated key, so each extension may be registered only once.
		/// </summary>
		internal static void AddSubtitleFormat(dynamic dictionary, dynamic key, dynamic value)
		{
			dictionary.Add(key, value);
		}
	}
}
