using System.Linq;

namespace ValmeTec.Logic
{
    /// <summary>
    /// Status enum for Bonjour installation. Bonjour is required for locating Apple TVs on the network
    /// </summary>
    public enum BonjourStatus
    {
        /// <summary>
        /// Initial default state. Used until we've checked Bonjour status for the first time.
        /// </summary>
        Unknown,

        /// <summary>
        /// Lookup/searching for the negotiatior services on the computer
        /// </summary>
        Searching,

        /// <summary>
        /// Bonjour is installed and running on this machine
        /// </summary>
        InstalledAndRunning,

        /// <summary>
        /// Bonjour is installed on this machine, but it failed to start.
        /// </summary>
        InstalledButFailedToStart,

        /// <summary>
        /// Bonjour is not installed on this machine.
        /// </summary>
        NotInstalled,
    }
}
