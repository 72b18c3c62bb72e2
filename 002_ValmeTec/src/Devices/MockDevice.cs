/*
 * Declares a WPF window class for a simulated playback device. Its layout is declared in
 * MockDevice.xaml, which names this class in x:Class and puts a TextBlock and a MediaElement in a
 * Grid.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using ValmeTec.Binding;
using ValmeTec.Common;
using ValmeTec.Controls;
using ValmeTec.DataAccess;
using ValmeTec.Types;

namespace ValmeTec.Devices
{
    public partial class MockDevice : Window
    {

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MockDevice()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MockDevice(PlaybackDeviceType realDeviceType,PlaybackDevice deviceEntry)
        {
        }

        private PlaybackDeviceType _realDeviceType;

        private PlaybackDevice _playbackDevice;
        private bool _disposed;
    }
}
