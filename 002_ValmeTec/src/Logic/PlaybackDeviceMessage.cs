/*
 * Abstract base for messages about a single playback device, which the sender sets through the
 * Device property.
 */
using System.Management;
using ValmeTec.Types;

namespace ValmeTec.Logic
{
	public abstract class PlaybackDeviceMessage
	{
		private PlaybackDevice device;

		public PlaybackDevice Device
		{
			get
			{
				return device;
			}
			set
			{
				device = value;
			}
		}
	}
}
