/*
 * Replacement for Squirrel (not served here), with only the members the program calls. The release
 * feed is a folder or an http(s) URL holding a RELEASES file, one "SHA1 filename size" line per
 * package, and the package files (zip archives named <app>-<version>-full.nupkg). Releases newer
 * than the running program are downloaded into <LocalAppData>\<app>\packages, checked against
 * their SHA1, and the newest package's lib/<framework>/ tree is unpacked into
 * <LocalAppData>\<app>\app-<version>. Shortcuts are made by the Windows shell (WScript.Shell).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Squirrel
{
    public enum FrameworkVersion { Net40, Net45 }

    public class ReleaseEntry
    {
        static readonly Regex entryPattern = new Regex(@"^([0-9a-fA-F]{40})\s+(\S+)\s+(\d+)");
        static readonly Regex versionPattern = new Regex(@"-(\d+(\.\d+){1,3})-(full|delta)\.nupkg$", RegexOptions.IgnoreCase);

        public string SHA1 { get; private set; }
        public string Filename { get; private set; }
        public Version Version { get; private set; }

        public static ReleaseEntry ParseReleaseEntry(string line)
        {
            var entry = entryPattern.Match(line.Trim());
            var version = versionPattern.Match(entry.Groups[2].Value);
            // A line that does not match gives null here and CheckForUpdate skips it; Squirrel's
            // parser returns null only for blank or comment lines and throws on other malformed
            // ones.
            if (!entry.Success || !version.Success)
                return null;
            return new ReleaseEntry
            {
                SHA1 = entry.Groups[1].Value.ToUpperInvariant(),
                Filename = entry.Groups[2].Value,
                Version = Version.Parse(version.Groups[1].Value),
            };
        }

        /// <summary>Reads the release notes from the downloaded package's .nuspec.</summary>
        public string GetReleaseNotes(string packageDirectory)
        {
            string package = Path.Combine(packageDirectory, Filename);
            if (!File.Exists(package))
                throw new FileNotFoundException("The package has not been downloaded", package);
            using (var archive = ZipFile.OpenRead(package))
            {
                var nuspec = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase));
                if (nuspec == null)
                    return "";
                using (var stream = nuspec.Open())
                {
                    var notes = XDocument.Load(stream).Descendants().FirstOrDefault(e => e.Name.LocalName == "releaseNotes");
                    return notes == null ? "" : notes.Value;
                }
            }
        }
    }

    public class UpdateInfo
    {
        public List<ReleaseEntry> ReleasesToApply { get; internal set; }
    }

    public class UpdateManager : IDisposable
    {
        readonly string updateUrlOrPath;
        readonly string applicationName;

        public UpdateManager(string urlOrPath, string applicationName, FrameworkVersion appFrameworkVersion)
        {
            updateUrlOrPath = urlOrPath;
            this.applicationName = applicationName;
            RootAppDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), applicationName);
        }

        public string RootAppDirectory { get; }

        string PackagesDirectory => Path.Combine(RootAppDirectory, "packages");

        bool IsWebFeed => Regex.IsMatch(updateUrlOrPath, "^https?://", RegexOptions.IgnoreCase);

        string FeedLocation(string file) => IsWebFeed ? updateUrlOrPath.TrimEnd('/') + "/" + file : Path.Combine(updateUrlOrPath, file);

        static Version RunningVersion => (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName().Version;

        /// <summary>
        /// ignoreDeltaUpdates is ignored and delta packages are always dropped, where Squirrel uses
        /// deltas unless told not to; progress jumps straight to 100.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates = false, Action<int> progress = null)
        {
            string releases;
            if (IsWebFeed)
                using (var client = new WebClient())
                    releases = await client.DownloadStringTaskAsync(FeedLocation("RELEASES"));
            else
                releases = File.ReadAllText(FeedLocation("RELEASES"));
            progress?.Invoke(100);

            var current = RunningVersion;
            return new UpdateInfo
            {
                ReleasesToApply = releases.Split('\n')
                    .Select(ReleaseEntry.ParseReleaseEntry)
                    .Where(e => e != null && e.Filename.EndsWith("-full.nupkg", StringComparison.OrdinalIgnoreCase) && e.Version > current)
                    .OrderBy(e => e.Version)
                    .ToList(),
            };
        }

        /// <summary>
        /// Only the SHA1 is compared: the size column of RELEASES is never checked, while Squirrel
        /// also rejects a file whose length differs.
        /// </summary>
        public async Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload, Action<int> progress = null)
        {
            Directory.CreateDirectory(PackagesDirectory);
            var releases = releasesToDownload.ToList();
            for (int i = 0; i < releases.Count; i++)
            {
                string target = Path.Combine(PackagesDirectory, releases[i].Filename);
                if (IsWebFeed)
                    using (var client = new WebClient())
                        await client.DownloadFileTaskAsync(FeedLocation(releases[i].Filename), target);
                else
                    File.Copy(FeedLocation(releases[i].Filename), target, true);

                using (var sha1 = System.Security.Cryptography.SHA1.Create())
                using (var stream = File.OpenRead(target))
                {
                    string hash = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "");
                    if (hash != releases[i].SHA1)
                    {
                        stream.Dispose();
                        File.Delete(target);
                        throw new InvalidDataException("Checksum of " + releases[i].Filename + " does not match the release feed");
                    }
                }
                progress?.Invoke((i + 1) * 100 / releases.Count);
            }
        }

        /// <summary>Unpacks the newest downloaded release beside the running one and returns its folder.</summary>
        public Task<string> ApplyReleases(UpdateInfo updateInfo, Action<int> progress = null)
        {
            // Only the newest full package is unpacked: no deltas are applied, older app- folders
            // stay, and the new version's --squirrel-updated handler, which Squirrel runs, is not
            // run.
            return Task.Run(() =>
            {
                var newest = updateInfo.ReleasesToApply.OrderBy(e => e.Version).LastOrDefault();
                if (newest == null)
                    return null;
                string appDirectory = Path.Combine(RootAppDirectory, "app-" + newest.Version);
                if (Directory.Exists(appDirectory))
                    Directory.Delete(appDirectory, true);
                using (var archive = ZipFile.OpenRead(Path.Combine(PackagesDirectory, newest.Filename)))
                {
                    foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith("lib/") && e.Name.Length > 0))
                    {
                        // lib/<framework>/ is the program's folder; the folders below it are kept.
                        string target = Path.Combine(appDirectory, string.Join("/", entry.FullName.Split('/').Skip(2)));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                progress?.Invoke(100);
                return appDirectory;
            });
        }

        /// <summary>Starts the newest installed version of the running program.</summary>
        public static void RestartApp(string exeToStart = null, string arguments = null)
        {
            // The new process starts straight from the newest app- folder and this one keeps
            // running, unlike Squirrel, which goes through Update.exe and exits the calling
            // process.
            string exeName = exeToStart ?? Path.GetFileName(Assembly.GetEntryAssembly().Location);
            string root = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            string newest = Directory.GetDirectories(root, "app-*")
                .OrderBy(d => Version.TryParse(Path.GetFileName(d).Substring(4), out var v) ? v : new Version(0, 0))
                .LastOrDefault();
            Process.Start(Path.Combine(newest ?? Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), exeName), arguments ?? "");
        }

        /// <summary>The desktop and start-menu shortcuts, named by the application.</summary>
        IEnumerable<string> Shortcuts => new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }
            .Select(folder => Path.Combine(Environment.GetFolderPath(folder), applicationName + ".lnk"));

        /// <summary>Makes the shortcuts to the running program with Windows Script Host's shell object.</summary>
        public void CreateShortcutForThisExe()
        {
            string exe = Assembly.GetEntryAssembly().Location;
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            foreach (string path in Shortcuts)
            {
                dynamic shortcut = shell.CreateShortcut(path);
                shortcut.TargetPath = exe;
                shortcut.WorkingDirectory = Path.GetDirectoryName(exe);
                shortcut.Save();
            }
        }

        public void RemoveShortcutForThisExe()
        {
            foreach (string path in Shortcuts)
                File.Delete(path);
        }

        /// <summary>
        /// Holds nothing to release, unlike Squirrel's, which releases its update lock here.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>
    /// Runs the handler that matches the install, update, uninstall or first-run argument with
    /// which the installer starts the program (--squirrel-install 1.2.0, and so on).
    /// </summary>
    public static class SquirrelAwareApp
    {
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null,
            Action<Version> onAppObsoleted = null, Action<Version> onAppUninstall = null, Action onFirstRun = null, string[] arguments = null)
        {
            var args = arguments ?? Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (args.Length == 0)
                return;
            Version version = args.Length > 1 && Version.TryParse(args[1], out var parsed) ? parsed : null;
            // The program keeps running after a handler returns, unlike Squirrel, which exits
            // after the install, update, obsolete and uninstall handlers.
            switch (args[0])
            {
                case "--squirrel-install": onInitialInstall?.Invoke(version); break;
                case "--squirrel-updated": onAppUpdate?.Invoke(version); break;
                case "--squirrel-obsolete": onAppObsoleted?.Invoke(version); break;
                case "--squirrel-uninstall": onAppUninstall?.Invoke(version); break;
                case "--squirrel-firstrun": onFirstRun?.Invoke(); break;
            }
        }
    }
}
