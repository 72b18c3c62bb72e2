/*
 * Update progress in the order checking, downloading and applying happen; NotYetChecked is the
 * default.
 */
namespace ValmeTec.ViewModel
{
    public enum SoftwareUpdateStatus
    {
        NotYetChecked,
        NoUpdates,
        UpdatesAvailable,
        UpdatesDownloading,
        UpdatesDownloaded,
        UpdatesApplying,
        UpdatesApplied
    }
}
