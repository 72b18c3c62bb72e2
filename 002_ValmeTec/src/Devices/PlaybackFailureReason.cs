namespace ValmeTec.Devices
{
    /// <summary>
    /// Events that can occur to cause a playback failure. NOT used for events that signal a buffering stall or similar!
    /// </summary>
    public enum PlaybackFailureReason
    {
        /// <summary>
        /// The connection to a physical device (e.g. Apple TV or Chromecast) has been lost or dropped.
        /// </summary>
        DeviceConnectionDenied,

        /// <summary>
        /// Raised when the source file's video data cannot be decoded into valid video frames (but audio may still be playing back fine)
        /// </summary>
        SourceVideoErrorEncountered,

        /// <summary>
        /// The device has entered a state where we're unable to play back media in any capacity (externals being DURING EXTERNAL PLAYBACK / INGAME, not MENU. It must be FULL PLAYBACK)
        /// </summary>
        DeviceConnectionLost,
    }
}
