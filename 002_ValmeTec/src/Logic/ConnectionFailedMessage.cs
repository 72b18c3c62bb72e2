namespace ValmeTec.Logic {
    /// <summary>
    /// A message informing the media connection failed.
    /// </summary>
    public class ConnectionFailedMessage : PlaybackDeviceMessage {
    }
}
