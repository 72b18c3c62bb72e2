/*
 * Checks a Squirrel update feed for releases newer than the running entry assembly, downloads
 * them, and applies them on request. It reports progress through a status value that subscribers
 * hear about via OnUpdateStatusChanged. Start must complete first, because it creates the
 * UpdateManager and stores the UpdateInfo and filtered release list that UpdateNow,
 * ApplySoftwareUpdate, ReleasesText and GetReleaseNotes read. Start also records whether the
 * license maintenance date has passed, which UpdateNow checks before applying. Stop and RestartApp
 * dispose the manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ValmeTec.ViewModel;
using Squirrel;

namespace ValmeTec.Logic
{
    public class UpdateSystem
    {
        private readonly LicenseManager _licenseManager;
        private readonly string _updateUrl;

        private SoftwareUpdateStatus _status;
        private bool _isUpdateOutsideMaintenancePeriod;
        private UpdateManager _updateManager;
        private UpdateInfo _updateInfo;
        private List<ReleaseEntry> _updates;
        /// <summary>
        /// Backing delegate for OnUpdateStatusChanged; the event accessors change it only through
        /// compare-and-swap loops.
        /// </summary>
        private Action _updateStatusChanged;

        public UpdateSystem(LicenseManager licenseManager, string updatesUri)
        {
            _licenseManager = licenseManager;
            _updateUrl = updatesUri;
        }

        public event Action OnUpdateStatusChanged
        {
            // Combines the handler with a snapshot and retries until CompareExchange finds the
            // field unchanged, so concurrent subscriptions are not lost.
            add
            {
                Action action2;
                Action action = _updateStatusChanged;
                do
                {
                    action2 = action;
                    Action value2 = (Action)Delegate.Combine(action2, value);
                    action = Interlocked.CompareExchange(ref _updateStatusChanged, value2, action2);
                }
                while (action != action2);
            }
            remove
            {
                Action action2;
                Action action = _updateStatusChanged;
                do
                {
                    action2 = action;
                    Action value2 = (Action)Delegate.Remove(action2, value);
                    action = Interlocked.CompareExchange(ref _updateStatusChanged, value2, action2);
                }
                while (action != action2);
            }
        }

        public SoftwareUpdateStatus SoftwareUpdateStatus
        {
            get
            {
                return _status;
            }
        }

        public bool IsUpdateOutsideMaintenancePeriod
        {
            get
            {
                return _isUpdateOutsideMaintenancePeriod;
            }
        }

        /// <summary>
        /// Calls every subscriber synchronously on whatever thread changed the status; does nothing
        /// when there are none.
        /// </summary>
        private void RaiseUpdateStatusChanged()
        {
            if (_updateStatusChanged != null)
            {
                _updateStatusChanged();
            }
        }

        public async Task Start()
        {
            // Start always waits two seconds before creating the manager and contacting the feed.
            await Task.Delay(2000);
            try
            {
                _updateManager = new UpdateManager(_updateUrl, AppConstants.AppName, FrameworkVersion.Net45);
                _updateInfo = await _updateManager.CheckForUpdate(false, null);
                Version currentVersion = Assembly.GetEntryAssembly().GetName().Version;
                // Only releases strictly newer than the running assembly count. If 1.2.0 is
                // running and the feed lists 1.2.0 and 1.3.0, only 1.3.0 qualifies, so the
                // download branch runs.
                if (!_updateInfo.ReleasesToApply.Any((ReleaseEntry update) => update.Version > currentVersion))
                {
                    SetUpdateStatus(SoftwareUpdateStatus.NoUpdates);
                }
                else
                {
                    // Compares the current UTC time against the license's MaintenceUntil; release
                    // dates are not consulted.
                    _isUpdateOutsideMaintenancePeriod = DateTime.UtcNow > _licenseManager.MaintenceUntil;
                    // Kept for ReleasesText and AvailableSoftwareUpdates; stays null when no newer
                    // release exists.
                    _updates = _updateInfo.ReleasesToApply.Where((ReleaseEntry update) => update.Version > currentVersion).ToList();
                    SetUpdateStatus(SoftwareUpdateStatus.UpdatesDownloading);
                    await Task.Delay(1000);
                    await _updateManager.DownloadReleases(_updates);
                    SetUpdateStatus(SoftwareUpdateStatus.UpdatesDownloaded);
                }
            }
            catch (Exception e)
            {
                Devel.LogError(e, "There was an error checking or installing updates");
            }
        }

        private void SetUpdateStatus(SoftwareUpdateStatus status)
        {
            _status = status;
            RaiseUpdateStatusChanged();
        }

        public void Stop()
        {
            if (_updateManager != null)
            {
                _updateManager.Dispose();
                _updateManager = null;
            }
        }

        /// <summary>
        /// Because this is async void, the exception below reaches the synchronization context
        /// rather than the caller. It acts only in the UpdatesAvailable or UpdatesDownloaded state.
        /// </summary>
        public async void UpdateNow()
        {
            if (_status == SoftwareUpdateStatus.UpdatesAvailable || _status == SoftwareUpdateStatus.UpdatesDownloaded)
            {
                if (_isUpdateOutsideMaintenancePeriod)
                {
                    throw new ApplicationException("The latest version was released outside your subscription period. Please update your subscription to get the latest version.");
                }
                SetUpdateStatus(SoftwareUpdateStatus.UpdatesApplying);
                // Applies the whole UpdateInfo from Start, not the filtered _updates list, and
                // logs progress through LogUpdateProgress.
                await _updateManager.ApplyReleases(_updateInfo, LogUpdateProgress);
                SetUpdateStatus(SoftwareUpdateStatus.UpdatesApplied);
            }
        }

        public string ReleasesText
        {
            get
            {
                // Null means Start has not found newer releases or has not run.
                if (_updates == null)
                {
                    return "No updates available";
                }
                if (!_updates.Any())
                {
                    return "No updates available";
                }
                StringBuilder stringBuilder = new StringBuilder();
                // Notes are listed oldest version first.
                foreach (ReleaseEntry run in from e in _updates
                    orderby e.Version
                    select e)
                {
                    stringBuilder.AppendFormat("Release {0}: \r\n", run.Version);
                    stringBuilder.AppendLine("=========================================");
                    stringBuilder.AppendLine(GetReleaseNotes(run));
                    stringBuilder.AppendLine("=========================================");
                    stringBuilder.AppendLine();
                }
                return stringBuilder.ToString();
            }
        }

        public List<ReleaseEntry> AvailableSoftwareUpdates
        {
            get
            {
                return _updates;
            }
        }

        public SoftwareUpdateStatus Status
        {
            get
            {
                return _status;
            }
        }

        /// <summary>
        /// Progress callback used by UpdateNow; it only logs the value it receives.
        /// </summary>
        private void LogUpdateProgress(int e)
        {
            Devel.LogInfo("Update progress: {0}", new object[1]
            {
                e
            });
        }

        /// <summary>
        /// Performs no status or maintenance check. It needs _updateManager and _updateInfo from a
        /// successful Start, and the caller's progress callback may be null.
        /// </summary>
        public async void ApplySoftwareUpdate(Action<int> progress=null)
        {
            SetUpdateStatus(SoftwareUpdateStatus.UpdatesApplying);
            await _updateManager.ApplyReleases(_updateInfo, progress);
            SetUpdateStatus(SoftwareUpdateStatus.UpdatesApplied);
        }

        public void RestartApp()
        {
            // The manager is disposed before the restart request, so the instance cannot be used
            // afterwards.
            _updateManager.Dispose();
            try
            {
                // On success the process waits five seconds and exits. If the restart request
                // throws, a warning is logged and the process still exits.
                UpdateManager.RestartApp();
                Thread.Sleep(5000);
                Environment.Exit(0);
            }
            catch (Exception e)
            {
                Devel.LogWarning(e, "Could not restart app automatically");
            }
            Environment.Exit(0);
        }

        public string GetReleaseNotes(ReleaseEntry release)
        {
            // Notes are read from the packages folder under the app's root directory, so
            // _updateManager must exist.
            string releaseNotesFolder = Path.Combine(_updateManager.RootAppDirectory, "packages");
            try
            {
                return release.GetReleaseNotes(releaseNotesFolder);
            }
            catch (FileNotFoundException)
            {
                return "Release notes not available until update has been downloaded";
            }
        }
    }
}
