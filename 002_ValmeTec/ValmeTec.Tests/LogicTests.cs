/*
 * Covers three areas outside playback. Licence activation is tried with made-up and unsigned keys,
 * and the controller must stay unlicensed. Updates are checked against a throwaway local feed that
 * AddRelease fills with packages and a RELEASES index, and the check runs in the separate
 * UpdateCheck.exe, whose printed lines are compared. Device discovery runs DeviceDiscovery.exe
 * inside its own network namespace and compares the device list it prints.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NUnit.Framework;
using ValmeTec.Logic;
using ValmeTec.ViewModel;

namespace ValmeTec.Tests
{
    [TestFixture]
    public class LicenceTests
    {
        [Test]
        public void MadeUpAndUnsignedKeysAreRefusedAndTheProgramStaysUnlicensed()
        {
            var controller = new MainController();
            Assert.That(controller.IsLicensed, Is.False);

            // A key without the expected format is refused with an ApplicationException whose
            // message starts with the shown text.
            var refusal = Assert.Throws<ApplicationException>(() => controller.AttemptActivation("not-a-licence-key"));
            StringAssert.StartsWith("The license key you entered is not valid.", refusal.Message);

            // The key body is Base64 of a License XML document with an Id, a Customer and a
            // Signature element. Below, it is framed by the begin and end lines so the refusal is
            // exercised on a well-formed key.
            string unsigned = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                "<License><Id>" + Guid.NewGuid() + "</Id><Customer><Name>A</Name><Email>a@example.com</Email></Customer>" +
                "<Signature>" + Convert.ToBase64String(new byte[70]) + "</Signature></License>"));
            Assert.Throws<ApplicationException>(() => controller.AttemptActivation("===== LICENSE BEGIN =====\n" + unsigned + "\n===== LICENSE END ====="));
            Assert.That(controller.IsLicensed, Is.False);
            // After the refusals the licence name stays empty, as well as IsLicensed staying
            // false.
            Assert.That(controller.LicensedTo, Is.Empty);
            // The key the signature is checked against is found, and blank.
            Assert.That(ValmeTec.Properties.Resources.LicensingPublicKey, Is.Empty);
        }
    }

    [TestFixture]
    public class UpdateTests
    {
        string feed;

        [SetUp]
        public void MakeFeed()
        {
            // A new GUID-named folder for each test, so releases added in one test never appear in
            // another's feed.
            feed = Path.Combine(Path.GetTempPath(), "valmetec-feed-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(feed);
        }

        [TearDown]
        public void RemoveFeed() => Directory.Delete(feed, true);

        /// <summary>
        /// Writes a package with two entries under lib/net48/, each holding "path version" as its
        /// text, then appends an index line "SHA1 filename size" to RELEASES. Calling it several
        /// times lists several releases.
        /// </summary>
        void AddRelease(string version)
        {
            string package = Path.Combine(feed, "ValmeTec-" + version + "-full.nupkg");
            using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
                foreach (string file in new[] { "ValmeTec.exe", "Binaries/ffmpeg.exe" })
                    using (var writer = new StreamWriter(archive.CreateEntry("lib/net48/" + file).Open()))
                        writer.Write(file + " " + version);
            string sha1;
            using (var hash = SHA1.Create())
                sha1 = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(package))).Replace("-", "");
            File.AppendAllText(Path.Combine(feed, "RELEASES"), sha1 + " " + Path.GetFileName(package) + " " + new FileInfo(package).Length + "\n");
        }

        /// <summary>
        /// The update system reads the program's version from the entry assembly, which the test
        /// host under Mono lacks: the check runs in UpdateCheck.exe, a process of the program's version.
        /// </summary>
        string[] CheckFeed()
        {
            string helper = Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../UpdateCheck/bin/Debug/net48/UpdateCheck.exe");
            // The helper runs under mono and receives the feed folder as its only argument; both
            // paths are quoted so that spaces survive.
            var check = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + helper + "\" \"" + feed + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all of standard output before WaitForExit stops a full output pipe from
            // blocking the child while the test waits for it to exit.
            string output = check.StandardOutput.ReadToEnd();
            check.WaitForExit();
            // Each non-empty output line is one step the helper reported, in order.
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Test]
        public void ANewerReleaseInTheFeedIsFoundDownloadedAndApplied()
        {
            AddRelease("0.0.1");
            AddRelease("999.0.0");

            // Only 999.0.0 is newer than the helper's own version, so it is downloaded and
            // applied, with the subscription notice printed between those two steps.
            Assert.That(CheckFeed(), Is.EqualTo(new[] { "UpdatesDownloaded", "999.0.0",
                "The latest version was released outside your subscription period. Please update your subscription to get the latest version.", "UpdatesApplied" }));
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeTec");
            Assert.That(File.Exists(Path.Combine(root, "packages", "ValmeTec-999.0.0-full.nupkg")), Is.True);
            // The applied file's text is "Binaries/ffmpeg.exe 999.0.0", exactly what AddRelease
            // wrote, which shows the files were unpacked from that release's package.
            Assert.That(File.ReadAllText(Path.Combine(root, "app-999.0.0", "Binaries", "ffmpeg.exe")), Is.EqualTo("Binaries/ffmpeg.exe 999.0.0"));
        }

        [Test]
        public void NoNewerReleaseMeansNoUpdates()
        {
            AddRelease("0.0.1");
            // A feed whose only release is 0.0.1 leads the helper to print the single line
            // NoUpdates.
            Assert.That(CheckFeed(), Is.EqualTo(new[] { "NoUpdates" }));
        }
    }

    [TestFixture]
    public class DeviceDiscoveryTests
    {
        /// <summary>
        /// Multicast does not run on this machine's loopback: DeviceDiscovery.exe runs in a private
        /// network namespace with an interface of its own, and no packet leaves it.
        /// </summary>
        [Test]
        public void EachDetectorFindsOnlyItsKindAndADepartingChromecastLeavesTheAppleTvOfTheSameName()
        {
            string helper = Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../DeviceDiscovery/bin/Debug/net48/DeviceDiscovery.exe");
            string network = "mount -t sysfs sysfs /sys && ip link set lo up && ip link add v0 type veth peer name v1 && ip link set v0 up && ip link set v1 up" +
                " && ip addr add 10.9.0.1/24 dev v0 && ip route add 224.0.0.0/4 dev v0";
            var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("unshare", "-n -m sh -c '" + network + " && mono \"" + helper + "\" 10.9.0.1'")
                { UseShellExecute = false, RedirectStandardOutput = true });
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();

            // Before the "--", both services named Den are listed, one per kind. After the
            // Chromecast is unadvertised, only the Apple TV of the same name remains.
            Assert.That(output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries),
                Is.EqualTo(new[] { "AppleTv Den", "Chromecast Den", "--", "AppleTv Den" }));
        }
    }
}
