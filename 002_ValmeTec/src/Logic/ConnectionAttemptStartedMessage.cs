/*
 * Marks that a connection attempt started; carries only the inherited Device.
 */
using Portable.Licensing;
using ValmeTec.Types;

namespace ValmeTec.Logic
{
	public class ConnectionAttemptStartedMessage : PlaybackDeviceMessage
	{
	}
}
