/*
 * Wraps a local media file's URI with a fresh random Guid, so items for the same file never share
 * an identity; Id derives from that Guid, and LatestPosition is left for callers to set.
 */
using System;

namespace ValmeTec.Types
{
    public class MediaItem
    {
        public MediaItem(Uri fileUri)
        {
            // Generate unique media item ID
            _guid = Guid.NewGuid();

            _fileUri = fileUri;

            // Canonical
            _id = "/media/" + _guid;

            // Duration
            _duration = TimeSpan.Zero;
        }

        public Guid Guid { get { return _guid; } }
        public Uri FileUri { get { return _fileUri; } }

        public string FileName { get { return _fileName; } }
        public string Description { get { return _description; } }
        public string FileType { get { return _fileType; } }
        public TimeSpan Duration
        {
            get
            {
                // Read from the file by ffmpeg the first time it is needed.
                if (_duration == TimeSpan.Zero)
                    _duration = Ffmpeg.FfmpegRunner.GetDuration(_fileUri.LocalPath);
                return _duration;
            }
        }

        public double LatestPosition { get; set; }

        public string Id { get { return _id; } }

        private readonly Guid _guid;
        private readonly Uri _fileUri;

        private string _fileName;
        private string _description;
        private string _fileType;
        private TimeSpan _duration;

        private string _id;
    }
}
