/*
 * Holds a media file's id, location, name, description, type and duration; only LatestPosition can
 * be set from outside the class.
 */
#region

using System;

#endregion

namespace ValmeTec.Types
{
    public class MediaItem
    {
        public Guid Guid { get; private set;  }
        public Uri  FileUri { get; private set; }
        public string FileName { get; private set; }
        public string Description { get; private set; }
        public string FileType { get; private set; }
        public TimeSpan Duration { get; private set; }
        public double LatestPosition { get; set; }
    }
}
