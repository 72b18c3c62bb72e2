/*
 * Checks a Squirrel release feed for versions newer than the running one, keeps them sorted newest
 * first, and decides whether any of them falls past the license expiration or the latest
 * maintenance version. Start must run first: it creates the UpdateManager and fills updates and
 * updateReleases, which UpdateNow, ReleasesText and AvailableSoftwareUpdates read. Every status
 * change goes through SetStatus, which stores the new status and then raises the change event.
 * UpdateNow downloads and applies what Start found, while ApplySoftwareUpdate uses its own
 * UpdateManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NuGet;
using ValmeTec.Core.Logging;
using ValmeTec.ViewModel;
using Squirrel;

namespace ValmeTec.Logic
{
    /// <summary>
    /// ValmeTec update system.
    /// Will handle new software updates in a thread safe manner (can be called from any thread at any time.)
    /// </summary>
	public class UpdateSystem
    {
        private readonly LicenseManager licenseManager;
        private readonly string updatesUri;

        private SoftwareUpdateStatus softwareUpdateStatus;
        private bool isUpdateOutsideMaintenancePeriod;
        private UpdateManager um;
        private UpdateInfo updates;
        private List<ReleaseEntry> updateReleases;

        private Action onUpdateStatusChanged;

        /// <summary>Fired whenever the status of a software update is changed.</summary>
		public event Action OnUpdateStatusChanged { add { this.onUpdateStatusChanged += value; } remove { this.onUpdateStatusChanged -= value; } }

        /// <summary>
        /// Creates a new update System.
        /// </summary>
        /// <param name="updatesUri">Url to check for updates.</param>
        public UpdateSystem(LicenseManager licenseManager, string updatesUri)
        {
            this.licenseManager = licenseManager;
            this.updatesUri = updatesUri;

            this.softwareUpdateStatus = SoftwareUpdateStatus.NoneAvailable;
            // Starts as true, so the flag reads as outside the period until Start finds no newer
            // release and sets it to false.
            this.isUpdateOutsideMaintenancePeriod = true;
        }

        /// <summary>The current status of software updates.</summary>
        public SoftwareUpdateStatus SoftwareUpdateStatus { get { return this.softwareUpdateStatus; } }

        /// <summary>Indicates whether update maintenance expires after this update. Only valid when a software update is available.</summary>
        public bool IsUpdateOutsideMaintenancePeriod { get { return this.isUpdateOutsideMaintenancePeriod; } }

        private void RaiseUpdateStatusChanged()
        {
            // The delegate is read once into a local, so the null check and the call use the same
            // value even if a handler is removed in between.
            var handler = this.onUpdateStatusChanged;
            if (handler != null)
                handler();
        }

        /// <summary>Starts the Update System.</summary>
		public async Task Start()
        {
            // This parse and the UpdateManager creation sit outside the try, so a failure here
            // does not set Failed and instead surfaces through the returned task.
            var currentVersion = Version.Parse(Globals.FormattedVersion);

            // Create UpdateManager.
            this.um = new UpdateManager(updatesUri);

            // Check for updates.
            try
            {
				this.updates = await Logger.MeasureWithStatus("Checking for software updates... ", ConsoleColor.White, um.CheckForUpdate());

                // Only strictly newer releases are kept, newest first. For example, with a running
                // version of 1.2.0, the releases 1.1.0, 1.3.0 and 1.2.5 become [1.3.0, 1.2.5].
                this.updateReleases = updates.ReleasesToApply
                    .Where(update => update.Version.Version > currentVersion)
                    .OrderByDescending(x => x.Version)
                    .ToList();

                if (updateReleases.Count == 0)
                {
                    this.isUpdateOutsideMaintenancePeriod = false; // can update forever.
                    SetStatus(SoftwareUpdateStatus.NoneAvailable);
                }
                else
                {
                    DateTime expirationDate = licenseManager.License.Expiration;

                    this.isUpdateOutsideMaintenancePeriod = DateTime.Now > expirationDate || updateReleases.Any(update =>
                    {
                        var updateVersion = new Version(update.Version.Version.Major, update.Version.Version.Minor, update.Version.Version.Build);
                        return updateVersion > Settings.LatestUpdateMaintenanceVersion;
                    });

                    Logger.Log("Software update is available. An update will be installed on the next program startup.");
                    Logger.Log($"Update is outside a valid maintenance period: {isUpdateOutsideMaintenancePeriod}.");

                    SetStatus(SoftwareUpdateStatus.Available);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to check for software updates");
                SetStatus(SoftwareUpdateStatus.Failed);
            }
        }

        /// <summary>
        /// The field is stored before the event fires, so handlers that read Status see the new
        /// value.
        /// </summary>
        private void SetStatus(SoftwareUpdateStatus status)
        {
            this.softwareUpdateStatus = status;
            RaiseUpdateStatusChanged();
        }

        public void Stop()
        {
            // Does nothing if Start never created the manager.
            if (um != null)
                um.Dispose();
        }

        /// <summary>
        /// Being async void, this cannot be awaited, so callers follow its progress only through
        /// status changes.
        /// </summary>
        public async void UpdateNow()
        {
            // This checks the unfiltered ReleasesToApply list from the feed, not updateReleases.
            // There is none before Start has checked the feed, or when that check failed.
            if (this.updates == null || !this.updates.ReleasesToApply.Any())
            {
                Logger.LogError(new InvalidOperationException("Called UpdateNow() when no updates are available."), "Software update was attempted when no software updates were available.");
                SetStatus(SoftwareUpdateStatus.Failed);
                return;
            }

            try
            {
                // The status moves through MemoryDownloading, MemoryDownloaded and Applied in that
                // order, or goes to Failed on any exception.
                SetStatus(SoftwareUpdateStatus.MemoryDownloading);

                Logger.Log("Downloading software update package into memory...");
                var sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                await um.DownloadReleases(updates.ReleasesToApply);
                SetStatus(SoftwareUpdateStatus.MemoryDownloaded);

                await um.ApplyReleases(updates);
                // The logged time covers both the download and the apply step.
                sw.Stop();
                Logger.Log("Downloaded software update package into memory in {0:F2} seconds.", sw.Elapsed.TotalSeconds);

                SetStatus(SoftwareUpdateStatus.Applied);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to download software update package into memory");
                SetStatus(SoftwareUpdateStatus.Failed);
            }
        }

		public string ReleasesText
		{
			get
			{
                // Returns an empty string for a null or empty list, "(1 update)" for one release
                // and "(3 updates)" for three.
                if (updateReleases == null || updateReleases.Count == 0)
					return "";
				else
                    return "(" + updateReleases.Count + " update" + (updateReleases.Count == 1 ? "" : "s") + ")";
			}
		}

		/// <summary>
		/// Returns the list instance itself, which is null until Start has finished checking the
		/// feed.
		/// </summary>
		public List<ReleaseEntry> AvailableSoftwareUpdates { get { return updateReleases; } }

        public SoftwareUpdateStatus Status { get { return this.softwareUpdateStatus; } }

        private void ReportApplyProgress(int percent)
        {
            Logger.Log("Applying software update... {0}%", percent);
        }

		public async void ApplySoftwareUpdate(Action<int> progress = null)
		{
			// Uses Program.SoftwareUpdateUri instead of the constructor's updatesUri, together
			// with a new manager that is disposed once the await completes. UpdateApp is waited on
			// a pool thread and falls back to ReportApplyProgress when no callback is given.
			// A failure is logged and reported as Failed, as UpdateNow does.
			try
			{
				using (var mgr = new UpdateManager(Program.SoftwareUpdateUri))
				{
	                await Task.Run( () =>
					    mgr.UpdateApp(progress ?? new Action<int>(ReportApplyProgress)).Wait() );
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Failed to apply the software update");
				SetStatus(SoftwareUpdateStatus.Failed);
			}
		}

		public void RestartApp()
		{
			UpdateManager.RestartApp();
		}

        public string GetReleaseNotes(ReleaseEntry release)
        {
            // The notes are the part of FullName after the first BaseUrl.Length characters for a
            // delta release, or after Filename.Length characters otherwise.
            int startOfNotes = release.IsDelta ? release.BaseUrl.Length : release.Filename.Length;
            return release.FullName.Substring(startOfNotes);
        }
	}
}
