/*
 * WPF value converter that turns a PlaybackDeviceType into the path of its icon image, for one-way
 * bindings.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using ValmeTec.Types;

namespace ValmeTec.Utils {
    /// <summary>
    /// These attributes silence analyzer warnings about the switch and mark the class as never to
    /// be localized.
    /// </summary>
    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
    [SuppressMessage("ReSharper", "SwitchStatementHandlesSomeKnownEnumValuesWithDefault")]
    [Localizability(LocalizationCategory.NeverLocalize)]
    public sealed class DeviceTypeToIconConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // A null or non-PlaybackDeviceType value falls back to Unknown and so gets the
            // unknown-device icon.
            var source = value as PlaybackDeviceType? ?? PlaybackDeviceType.Unknown;
            switch (source) {
                case PlaybackDeviceType.Unknown:
                    return "/Images/UnknownDevice.png";
                case PlaybackDeviceType.FakeAppleTv:
                    return "/Images/FakeAppleTv.png";
                case PlaybackDeviceType.FakeChromecast:
                    return "/Images/FakeChromecast.png";
                case PlaybackDeviceType.AppleTv:
                    return "/Images/AppleTv.png";
                case PlaybackDeviceType.Chromecast:
                    return "/Images/Chromecast.png";
                case PlaybackDeviceType.IntegratedWindow:
                    return "/Images/IntegratedWindow.png";
                // The image name differs from the enum member here.
                case PlaybackDeviceType.FullScreenDisplay:
                    return "/Images/FullScreen.png";
                // Enum values with no case of their own share the unknown-device icon.
                default:
                    return "/Images/UnknownDevice.png";
            }
        }

        /// <summary>
        /// Mapping back is unsupported, so a two-way binding throws when it tries to write the
        /// value back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
