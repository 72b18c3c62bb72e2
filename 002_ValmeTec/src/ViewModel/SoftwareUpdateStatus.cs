/*
 * Lists software update stages, from first check through download to applied.
 */
namespace ValmeTec.ViewModel
{
    public enum SoftwareUpdateStatus
    {
        NotYetChecked, NoUpdates, UpdatesAvailable, UpdatesDownloading, UpdatesDownloaded, UpdatesApplying, UpdatesApplied,
    }
}
