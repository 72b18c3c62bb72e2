/*
 * Stages of an item's playback; Queued is zero and so the default.
 */
namespace ValmeTec.Types
{
    public enum PlaybackState
    {
        Queued,
        Preparing,
        Playing,
        Paused,
        Finished
    }
}
