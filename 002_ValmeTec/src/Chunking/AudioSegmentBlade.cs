/*
 * Builds the ffmpeg command line that cuts one audio-only MPEG-TS segment from the media at the
 * controller's VOD base URL and writes it to standard output. It picks the audio stream from the
 * active tracks, from the item's first track, or falls back to stream 0. By the blade's audio
 * format it chooses AC-3 with 6 channels at 48 kHz or stereo AAC at 44.1 kHz and 160k. As it goes,
 * it records the seek location and segment index on the blade.
 */
using ValmeTec.Types;
using System.Collections.Generic;

namespace ValmeTec.Chunking
{
    public class AudioSegmentBlade : FfmpegSegmentBlade
    {
        private readonly AudioFormat _audioFormat;

        private const string AudioAc3Arguments = @"-hide_banner -nostdin -nostats -ss {0}.0000 -i ""{1}"" -vn -af apad -shortest -filter:a ""asetpts=PTS-STARTPTS"" -async 1 -acodec ac3 -ac 6 -ar 48000 -f segment -segment_start_number {2} -segment_time {3} -segment_format mpegts -write_empty_segments 1 -reset_timestamps 1 -map 0:{4} -loglevel panic pipe:1";
        private const string AudioAacArguments = @"-hide_banner -nostdin -nostats -ss {0}.0000 -i ""{1}"" -vn -af apad -shortest -filter:a ""asetpts=PTS-STARTPTS"" -acodec aac -ac 2 -ar 44100 -ab 160k -strict -2 -f segment -segment_start_number {2} -segment_time {3} -segment_format mpegts -write_empty_segments 1 -reset_timestamps 1 -map 0:{4} -loglevel panic pipe:1";

        protected override string getFfmpegArguments(long seekLocation, Dictionary<TrackType, TrackModel> activeTracks)
        {
            string ffmpegArguments = null;
            string baseUrl = this.playbackController.VodBaseUrl;

            int playlistEntry = this.segmentIndex;
            double durationSeconds;
            // A seek that is a multiple of 30 gets a full segment. Otherwise the part past the
            // last 30-second boundary is cut off: seekLocation 75 leaves 75 % 30 = 15, so with
            // segmentDuration 30 the segment lasts 15 seconds.
            if ((seekLocation % 30) == 0L)
                durationSeconds = (double)this.segmentDuration;
            else
            {
                long secondsPastBoundary = seekLocation % 30;

                durationSeconds = (double)(this.segmentDuration - secondsPastBoundary);
            }

            // The input start comes from segment numbering, not from seekLocation:
            // segmentStartNumber 4 and segmentDuration 30 give -ss 120.0000.
            double seekPosition = ((double)this.segmentStartNumber * (double)this.segmentDuration);
            int audioTrack = 0;

            var audioTrackArray = ((MediaItem)this.playbackController.MediaItem).AvailableAudioTracks;
            if ((audioTrackArray != null) && (audioTrackArray.Length > 0))
            {
                // An Audio entry in activeTracks wins; otherwise the first available track is
                // used.
                var audioTrackModel =
                    ((activeTracks != null) && activeTracks.ContainsKey(TrackType.Audio))
                    ? ((AudioTrackModel)activeTracks[TrackType.Audio])
                    : audioTrackArray[0];

                audioTrack = audioTrackModel.AudioTrackIndex;
            }

            if (this._audioFormat == AudioFormat.Ac3)
            {
                // Placing -ss before -i seeks the input, -t limits the cut to durationSeconds, and
                // -map 0:{4} selects the chosen audio stream index.
                ffmpegArguments = string.Format("-hide_banner -nostdin -nostats " +
                            "-ss {0:0.0000} -t {2:0.000} -i \"{1}\" -vn -af apad -shortest -filter:a \"asetpts=PTS-STARTPTS\" -async 1 -acodec ac3 -ac 6 -ar 48000 -f segment -segment_start_number {3} -segment_format mpegts -write_empty_segments 1 -reset_timestamps 1 -map 0:{4} -loglevel error pipe:1",
                    seekPosition,
                    baseUrl,
                    durationSeconds,
                    playlistEntry,
                    audioTrack);
            }
            else
            {
                ffmpegArguments = string.Format("-hide_banner -nostdin -nostats " +
                            "-ss {0:0.0000} -t {2:0.000} -i \"{1}\" -vn -af apad -shortest -filter:a \"asetpts=PTS-STARTPTS\" -acodec aac -ac 2 -ar 44100 -ab 160k -strict -2 -f segment -segment_start_number {3} -segment_format mpegts -write_empty_segments 1 -reset_timestamps 1 -map 0:{4} -loglevel panic pipe:1",
                    seekPosition,
                    baseUrl,
                    durationSeconds,
                    playlistEntry,
                    audioTrack);
            }

            // These side effects record on the blade where this argument set starts.
            this.currentSeekLocation = seekLocation;
            this.currentPosition = playlistEntry;

            return ffmpegArguments;
        }
    }
}
