using System;

namespace HlsStreaming
{
	/// <summary>
	/// m3u8 file, aka Master Playlist, aka Apple HLS/HTTP Live Streaming
	/// </summary>
	internal class HlsPlaylistBuilder
	{
		#region Constants
		const string M3U8SegmentInfo = "#EXTINF:{0},\n/{1}/{2}.ts\n";
		#endregion

		#region Public Methods
		/// <summary>
		/// Generate EXTM3U file for HTTP Live Streaming
		/// </summary>
		/// <returns>m3u8 file</returns>
		/// <param name="length">Length of the video in seconds</param>
		/// <param name="segment">Length of the segment in seconds</param>
		public static string BuildPlaylist(double length, int segment, int profileId)
		{
			#region EXTM3U 
			var retVal = 
				String.Format("#EXTM3U\n") + 
				String.Format("#EXT-X-TARGETDURATION:{0}\n", segment) + 
				String.Format("#EXT-X-PLAYLIST-TYPE:{0}\n", "VOD") + // It is a vod.
				String.Format("#EXT-X-ALLOW-CACHE:{0}\n", "YES") + 
				String.Format("#EXT-X-MEDIA-SEQUENCE:{0}\n", 0); // Start of video is 0
			#endregion

			// Calculate the number of full segments and what is left over.
			var segments = (int)Math.Floor(length / segment);
			var remainder = length % segment;
			// Generate the rest of the .m3u8 file
			for (int i = 0; i < segments; i++)
			{
				retVal += string.Format(M3U8SegmentInfo, segment, profileId, i);
			}

			// Add the last, shorter segment
			if (remainder > 0.0001)
			{
				retVal += string.Format(M3U8SegmentInfo, Math.Ceiling(remainder), profileId, segments);
			}

			// Add the end line to the .m3u8 file.
			retVal += "#EXT-X-ENDLIST";

			return retVal;
		}

		public static string GetMasterPlaylist ()
		{
			var retVal = 
				String.Format("#EXTM3U\n") + 
				String.Format("#EXT-X-VERSION:{0}\n", 6) + 
				String.Format("#EXT-X-STREAM-INF:PROGRAM-ID={0},BANDWIDTH={1},RESOLUTION={2}x{3}\n","1", "6520800", "1280", "720")+
				String.Format("/{0}.m3u8\n", "720");


			return retVal;
		}
		#endregion
	}
}
