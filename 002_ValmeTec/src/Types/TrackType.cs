/*
 * Names the track kinds used as keys in active-track dictionaries.
 */
namespace ValmeTec.Types
{
    /// <summary>
    /// Kinds of media tracks that can be selected for playback
    /// </summary>
    public enum TrackType
    {
        Unknown, Audio, Text, Video,
    }
}
