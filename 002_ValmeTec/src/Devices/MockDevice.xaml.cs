/*
 * A window that shows a playback device type. The two-argument constructor stores the type and
 * device, loads the XAML layout and writes the type's readable name into the caption; the
 * parameterless one only loads the layout.
 */
using System.Windows;
using System.Windows.Controls;
using ValmeTec.Chunking;
using ValmeTec.Types;
using ValmeTec.Utils;
using System.Windows.Threading;

namespace ValmeTec.Devices
{
	/// <summary>
	/// Interaction logic for MockDevice.xaml
	/// </summary>
	public partial class MockDevice : Window
	{
		private PlaybackDeviceType _deviceType = PlaybackDeviceType.Unknown;
		private PlaybackDevice _playbackDevice = null;

		/// <summary>
		/// Constructor
		/// </summary>
		public MockDevice()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="deviceType"></param>
		/// <param name="playbackDevice"></param>
		public MockDevice(PlaybackDeviceType deviceType, PlaybackDevice playbackDevice)
		{
			this._deviceType = deviceType;
			this._playbackDevice = playbackDevice;

			// The layout must load first, because deviceTypeCaption only exists after
			// InitializeComponent has built it.
			InitializeComponent();
			this.deviceTypeCaption.Text = deviceType.ToUserReadableString();
		}
	}
}
