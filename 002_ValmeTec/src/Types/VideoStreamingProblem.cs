/*
 * Values held in IPlaybackController.StreamingProblems, where the set keeps each kind at most
 * once.
 */
namespace ValmeTec.Types
{
    /// <summary>
    /// VideoStreamingProblem identifies things that can go wrong when streaming video.
    /// </summary>
    public enum VideoStreamingProblem
    {
        DeviceNotContactable,
        DeviceNotResponding,
        TranscodingTooSlow
    }
}
