namespace ValmeTec.Logic {
    /// <summary>
    /// A message informing the media is playing on the device.
    /// </summary>
    public class ConnectionSuccessMessage : PlaybackDeviceMessage {
    }
}
