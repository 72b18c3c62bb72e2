/*
 * Failure causes, delivered with IPlaybackController's OnPlaybackFailed event.
 */
namespace ValmeTec.Devices
{
    public enum PlaybackFailureReason
    {
        DeviceConnectionDenied,
        SourceVideoErrorEncountered,
        DeviceConnectionLost
    }
}
