/*
 * Builds the ffmpeg command line that cuts one media item, from a seek point, into fixed-length
 * MPEG-TS segments piped to standard output, re-encoded to H.264 at a set height. The base class
 * supplies the media item, stream indices and segment duration from the active tracks, and this
 * class adds scaling, subtitles and audio.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ValmeTec.Types;
using ValmeTec.Utils;

namespace ValmeTec.Chunking
{
	public class VideoSegmentBlade : FfmpegSegmentBlade
	{
		private readonly string _audioFormat;
		private readonly int _verticalResolution;
		/// <summary>
		/// Placed after the main input, these two inputs become inputs 1 and 2, so [2:s:0] is the
		/// first subtitle stream of the last one, scaled to {2}x{3} and overlaid on video stream
		/// {5} of input 0.
		/// </summary>
		private const string SubtitleOverlayArguments = "-ss {4} -i \"{0}\" -ss {4} -i \"{1}\" -scodec dvbsub -filter_complex \"[2:s:0]scale=width={2}:height={3}[sub];[0:v:{5}][sub]overlay[vid]\"";
		private const string SubtitleFileArguments = "-vf \"ass={0}\"";
		/// <summary>
		/// {3} is the first segment number, seekLocation / SegmentDuration with integer division,
		/// so a seek of 35 with duration 10 gives 3; keyframes forced every {2} seconds let each
		/// segment start on one.
		/// </summary>
		private const string FfmpegArgumentsFormat = "-hide_banner -nostats -nostdin -loglevel warning -ss {0} -i \"{1}\" {4} -f segment -initial_offset {0} -segment_time {2} -segment_start_number {3} -segment_format mpegts -c:v libx264 -preset ultrafast -force_key_frames expr:gte(t,n_forced*{2}) -forced-idr 1 -pix_fmt yuv420p -map {5} -s {6} {7} pipe:1";
		private const string Mp3AudioArguments = "-c:a libmp3lame -ac 2 -aq 4 -matrix_encoding dplii -ar 48000 -async 1 -map 0:{0}";
		private const string NoAudioArguments = "-an";
		private const string Ac3AudioArguments = "-c:a ac3 -ar 48000 -async 1 -map 0:{0}";

		protected override string getFfmpegArguments(long seekLocation, Dictionary<TrackType, TrackModel> activeTracks)
		{
			var subtitleArguments = new StringBuilder();
			var mediaItem = GetMediaItem(activeTracks);
			int subtitleStreamIndex = GetSubtitleStreamIndex(activeTracks);
			int audioStreamIndex = GetAudioStreamIndex(activeTracks);
			var horizontalResolution = VideoUtils.AspectRatio2HorizontalResolution(mediaItem.DisplayAspectX, mediaItem.DisplayAspectY, _verticalResolution);
			// An embedded subtitle stream is burned in and takes precedence over an external
			// subtitle file.
			if (subtitleStreamIndex > -1)
				subtitleArguments.AppendFormat(SubtitleOverlayArguments, mediaItem.LocalPath, mediaItem.LocalPath, horizontalResolution, _verticalResolution, seekLocation, GetVideoStreamIndex(activeTracks));
			else if (!string.IsNullOrEmpty(mediaItem.SubtitleFilePath))
				subtitleArguments.AppendFormat(SubtitleFileArguments, mediaItem.SubtitleFilePath);
			return string.Format(FfmpegArgumentsFormat, seekLocation, mediaItem.LocalPath, SegmentDuration, seekLocation / SegmentDuration, subtitleArguments,
				GetVideoMap(activeTracks), horizontalResolution + "x" + _verticalResolution, GetAudioArguments(audioStreamIndex, _audioFormat));
		}

		private static string GetAudioArguments(int audioStreamIndex, object audioFormat)
		{
			// A negative index means no audio track was chosen; any format other than ac3,
			// compared case-insensitively, falls back to MP3.
			if (audioStreamIndex < 0) return NoAudioArguments;
			if (string.Equals(audioFormat as string, "ac3", StringComparison.OrdinalIgnoreCase)) return string.Format(Ac3AudioArguments, audioStreamIndex);
			return string.Format(Mp3AudioArguments, audioStreamIndex);
		}
	}
}
