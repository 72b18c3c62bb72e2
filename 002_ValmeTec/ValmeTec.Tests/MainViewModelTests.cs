/*
 * Drives MainViewModel against a real MainController whose only device support is
 * TestDeviceSupport, so devices appear when a test adds them to the detector, and playback changes
 * state without any real device. Create builds a fresh controller, support and view model for each
 * test, after making sure the shared dispatcher thread is running and loop mode is off, and Stop
 * halts playback after each test. AddDevice and AddFiles wait until the view model's lists show
 * what was added, since those lists may follow the controller only after a delay. Two tests reach
 * private members of MainViewModel by reflection: the demo timer field and its elapsed handler.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using NUnit.Framework;
using ValmeTec.Logic;
using ValmeTec.Types;
using ValmeTec.ViewModel;

namespace ValmeTec.Tests
{
    /// <summary>
    /// The window's view model on MainController as App builds them, through members that name no
    /// WPF type.
    /// </summary>
    [TestFixture]
    public class MainViewModelTests
    {
        /// <summary>
        /// Rebuilt in Create before every test, so the only state carried between tests is the
        /// static dispatcher thread and UserPreferences.
        /// </summary>
        MainController controller;
        TestDeviceSupport support;
        MainViewModel viewModel;

        [SetUp]
        public void Create()
        {
            // StartUiThread starts the dispatcher thread once per run; later calls return at once.
            TestSupport.StartUiThread();
            // LoopMode is static, so it is reset here in case an earlier test turned it on and
            // skipping would wrap round the playlist.
            UserPreferences.LoopMode = false;
            controller = new MainController();
            support = new TestDeviceSupport();
            // Registration comes before StartDetectors, which starts only the detectors already in
            // the controller's map.
            controller.RegisterDeviceSupport(support);
            TestSupport.StartDetectors(controller);
            viewModel = new MainViewModel(controller);
        }

        [TearDown]
        public void Stop() => controller.StopPlayback();

        PlaybackDevice AddDevice(string identity, double priority)
        {
            var device = support.Detector.Add(identity, priority);
            // Matches by reference, so the listed entry must wrap the very device object the
            // detector created.
            TestSupport.WaitUntil(() => viewModel.PlaybackDevices.Any(d => d.PlaybackDevice == device), identity + " is listed");
            return device;
        }

        MediaItem[] AddFiles(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Each call must report the file as added; a false fails the test before the wait
                // below.
                viewModel.AddFileToPlayList(Path.Combine(Path.GetTempPath(), "vm-item" + i + ".mp4"), out bool added);
                Assert.That(added, Is.True);
            }
            // An exact count, so the playlist must hold only the files added here.
            TestSupport.WaitUntil(() => viewModel.PlaylistItems.Count == count, "the playlist is listed");
            return viewModel.PlaylistItems.Select(item => item.MediaItem).ToArray();
        }

        [Test]
        public void TransportCommandsReachTheControllerAndTheDeviceListFollowsTheDetector()
        {
            var device = AddDevice("tv", 1);
            viewModel.SelectedDevice = device;
            var items = AddFiles(2);

            viewModel.PlayCommand.Execute(null);
            TestSupport.WaitUntil(() => viewModel.IsPlaying, "the first item plays");
            Assert.That(controller.GetMediaItemCurrentlyPlaying(), Is.SameAs(items[0]));
            // While an item plays, the normal user interface is hidden.
            Assert.That(viewModel.ShouldShowUserInterface, Is.False);

            viewModel.PauseCommand.Execute(null);
            Assert.That(viewModel.IsPlaying, Is.False);
            Assert.That(viewModel.IsPlayingOrPaused, Is.True);

            // Skipping from index 0 moves to index 1, and items[1] becomes the playing item.
            viewModel.SkipNextCommand.Execute(null);
            Assert.That(controller.CurrentPlaylistIndex, Is.EqualTo(1));
            Assert.That(controller.GetMediaItemCurrentlyPlaying(), Is.SameAs(items[1]));

            viewModel.StopCommand.Execute(null);
            Assert.That(controller.IsAnyMediaPlaying(), Is.False);
        }

        [Test]
        public void TheEndOfTheDemoShowsTheUnlicensedScreenAndExtendingStartsAnother()
        {
            // The priority 0 device is the one the last playback controller uses after the demo
            // ends, even though other is selected.
            var preferred = AddDevice("preferred", 0);
            var other = AddDevice("other", 1);
            viewModel.SelectedDevice = other;
            var items = AddFiles(2);
            // The private timer is read so the test can see when the demo period runs.
            var demoTimer = (System.Timers.Timer)typeof(MainViewModel).GetField("_demoTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(viewModel);

            // Starts the second row directly, through the command every playlist row shares.
            viewModel.StartMediaItemCommand.Execute(viewModel.PlaylistItems[1]);
            TestSupport.WaitUntil(() => demoTimer.Enabled, "playback starts the demo period");

            // The demo timer's handler, as it runs when the period is over.
            typeof(MainViewModel).GetMethod("DemoPeriodElapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(viewModel, null);
            Assert.That(viewModel.ShouldShowUnlicensedScreen, Is.True);
            Assert.That(support.LastController.PlaybackDevice, Is.SameAs(preferred));

            // Stopped here so that Enabled below shows ExtendTrialPeriod started it again, rather
            // than that it kept running.
            demoTimer.Stop();
            viewModel.ExtendTrialPeriod();
            Assert.That(viewModel.ShouldShowUnlicensedScreen, Is.False);
            // Extending the trial leaves nothing playing.
            Assert.That(controller.IsAnyMediaPlaying(), Is.False);
            Assert.That(demoTimer.Enabled, Is.True);
        }

        [Test]
        public void TheTitleBarsRegisterButtonShowsTheUnlicensedScreen()
        {
            var changed = new System.Collections.Generic.List<string>();
            // Records every property name raised, to check that the screen change is announced to
            // bindings.
            viewModel.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // registerSoftwareButton_Click, while the unlicensed screen is not showing.
            viewModel.ShowPurchaseInstructions();
            Assert.That(changed, Has.Member(nameof(MainViewModel.ShouldShowUnlicensedScreen)));
            Assert.That(viewModel.ShouldShowUnlicensedScreen, Is.True);
        }

        [Test]
        public void TheImportLicenceFileButtonAsksTheWindowForAFileAndShowsTheBuyScreen()
        {
            int requests = 0;
            viewModel.OnBuyLicenseUserInterfaceRequested += () => requests++;

            viewModel.BuyLicenseCommand.Execute(null);
            Assert.That(requests, Is.EqualTo(1));
            Assert.That(viewModel.ShouldShowUnlicensedScreen, Is.True);
        }

        [Test]
        public void PlayWithAnEmptyPlaylistDoesNothing()
        {
            viewModel.SelectedDevice = AddDevice("tv", 1);
            // With no items the command cannot execute; Execute is still called, and the sleep
            // gives any late start time to show up.
            Assert.That(viewModel.PlayCommand.CanExecute(null), Is.False);
            viewModel.PlayCommand.Execute(null);
            System.Threading.Thread.Sleep(200);
            Assert.That(controller.IsAnyMediaPlaying(), Is.False);
        }
    }
}
