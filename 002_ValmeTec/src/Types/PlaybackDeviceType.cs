/*
 * Lists the kinds of playback device and gives each one a display label.
 */
#region

using System;

#endregion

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

    public static class PlaybackDeviceTypeExtensions
    {
        /// <summary>
        /// Every enum member has a label; an integer cast to a value outside the enum throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string ToUserReadableString(this PlaybackDeviceType deviceType)
        {
            switch (deviceType)
            {
                case PlaybackDeviceType.FakeAppleTv:
                    return "Napple TV";
                case PlaybackDeviceType.FakeChromecast:
                    return "Nomecast";
                case PlaybackDeviceType.AppleTv:
                    return "Apple TV";
                case PlaybackDeviceType.Chromecast:
                    return "Chromecast";
                case PlaybackDeviceType.IntegratedWindow:
                    return "Window";
                case PlaybackDeviceType.FullScreenDisplay:
                    return "Full Screen";
                case PlaybackDeviceType.Unknown:
                    return "Unknown";
                default:
                    throw new ArgumentOutOfRangeException("deviceType");
            }
        }
    }
}
