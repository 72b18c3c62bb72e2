/*
 * Result of checking for Bonjour; Unknown is zero and so the default.
 */
namespace ValmeTec.Logic
{
    public enum BonjourStatus
    {
        Unknown,
        Searching,
        InstalledAndRunning,
        InstalledButFailedToStart,
        NotInstalled
    }
}
