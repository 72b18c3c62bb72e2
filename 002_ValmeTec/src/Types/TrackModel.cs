/*
 * Describes one stream of a media file, fixed at construction, and sorts subtitle tracks by
 * matching their codec name against two fixed format lists. Both checks require the SUBTITLE track
 * type first, so a non-subtitle track with a matching codec name still yields false.
 */
using System;

namespace ValmeTec.Types
{
    public class TrackModel
    {
        public const string SRT_CODEC = "SRT";
        public const string SBV_CODEC = "SBV";
        public const string IDX_CODEC = "IDX";
        public const string ASS_CODEC = "ASS";
        public const string SSA_CODEC = "SSA";
        /// <summary>
        /// This is the owning media item, held by reference; the track does not create it.
        /// </summary>
        private readonly MediaItem _mediaItem;
        private readonly TrackType _trackType;
        private readonly string _trackId;
        private readonly string _trackDescription;
        private readonly int _streamIndex;
        private readonly int _trackIndex;
        private readonly string _codecName;
        private readonly int _height;
        private readonly int _width;
        private readonly int _bitRate;
        private readonly int _channels;

        public TrackModel(
            MediaItem mediaItem, TrackType trackType, string trackId, string trackDescription, int streamIndex, int trackIndex,
            string codecName, int height, int width, int bitRate, int channels)
        {
            _mediaItem = mediaItem;
            _trackType = trackType;
            _trackId = trackId;
            _trackDescription = trackDescription;
            _streamIndex = streamIndex;
            _trackIndex = trackIndex;
            _codecName = codecName;
            _height = height;
            _width = width;
            _bitRate = bitRate;
            _channels = channels;
        }

        public MediaItem MediaItem { get { return _mediaItem; } }
        public TrackType TrackType { get { return _trackType; } }
        public string TrackId { get { return _trackId; } }
        public string TrackDescription { get { return _trackDescription; } }
        public int StreamIndex { get { return _streamIndex; } }
        public int TrackIndex { get { return _trackIndex; } }
        public string CodecName { get { return _codecName; } }
        public int Height { get { return _height; } }
        public int Width { get { return _width; } }
        public int BitRate { get { return _bitRate; } }
        public int Channels { get { return _channels; } }

        public bool isBurnInSubtitleTrack()
        {
            // Array.IndexOf uses exact, case-sensitive string equality, so codec "SRT" matches
            // while "srt" or "SubRip" does not. A null CodecName gives -1 and so false.
            return TrackType == TrackType.Text && Array.IndexOf(BurnInSubtitleFormats, CodecName) >= 0;
        }

        public bool isPlainTextSubtitleTrack()
        {
            // The same rule runs against the other list, so "ASS" or "SSA" returns true and "SRT"
            // returns false.
            return TrackType == TrackType.Text && Array.IndexOf(PlainTextSubtitleFormats, CodecName) >= 0;
        }

        public static string[] BurnInSubtitleFormats
        {
            // A new array is built on every read, so a caller that changes the returned array
            // cannot alter later checks.
            get { return new[] { SRT_CODEC, SBV_CODEC, IDX_CODEC }; }
        }

        public static string[] PlainTextSubtitleFormats
        {
            get { return new[] { ASS_CODEC, SSA_CODEC }; }
        }
    }
}
