/*
 * One available release as the software update panel lists it.
 */
using Squirrel;

namespace ValmeTec.ViewModel
{
    public class SoftwareUpdateViewModel : ViewModelBase
    {
        public SoftwareUpdateViewModel(ReleaseEntry release)
        {
            Release = release;
        }

        public ReleaseEntry Release { get; }

        public string VersionText => "v" + Release.Version;
    }
}
