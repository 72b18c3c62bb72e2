/*
 * One playback device as the devices list shows it.
 */
using ValmeTec.Types;

namespace ValmeTec.ViewModel
{
    public class PlaybackDeviceViewModel : ViewModelBase
    {
        public PlaybackDeviceViewModel(PlaybackDevice playbackDevice)
        {
            PlaybackDevice = playbackDevice;
        }

        public PlaybackDevice PlaybackDevice { get; }

        public string Name => PlaybackDevice.Name;
    }
}
