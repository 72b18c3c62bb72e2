namespace ValmeTec.Logic {
    /// <summary>
    /// A message informing a device is being connected to.
    /// </summary>
    public class ConnectionInProgressMessage : PlaybackDeviceMessage {
    }
}
