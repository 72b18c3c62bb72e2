/*
 * Kinds of playback target; Unknown is zero, so it is the default value.
 */
namespace ValmeTec.Types
{
    public enum PlaybackDeviceType
    {
        Unknown,

        FakeAppleTv,
        FakeChromecast,

        AppleTv,
        Chromecast,
        IntegratedWindow,
        FullScreenDisplay
    }
}
