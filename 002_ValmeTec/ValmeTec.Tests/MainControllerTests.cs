/*
 * Exercises MainController's playlist, playback and device switching against TestDeviceSupport,
 * whose detector adds and removes devices on demand. Its LastController can be made to finish or
 * fail. Each test gets a new controller with that support registered and its detectors started,
 * and TearDown stops playback. UserPreferences.LoopMode is static, so SetUp clears it before each
 * test; one test turns it on.
 */
using System;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ValmeTec.Devices;
using ValmeTec.Logic;
using ValmeTec.Types;

namespace ValmeTec.Tests
{
    /// <summary>
    /// MainController as App builds it (App registers the supports, then starts the detectors).
    /// </summary>
    [TestFixture]
    public class MainControllerTests
    {
        MainController controller;
        TestDeviceSupport support;

        [SetUp]
        public void CreateController()
        {
            TestSupport.StartUiThread();
            // Reset on every SetUp because the looping test leaves it set to true, and it would
            // otherwise change the end-of-playlist behaviour of later tests.
            UserPreferences.LoopMode = false;
            controller = new MainController();
            support = new TestDeviceSupport();
            controller.RegisterDeviceSupport(support);
            TestSupport.StartDetectors(controller);
        }

        [TearDown]
        public void StopPlayback() => controller.StopPlayback();

        /// <summary>
        /// The files need not exist. The whole playlist is returned, so a second call would include
        /// the items added earlier.
        /// </summary>
        MediaItem[] AddFiles(int count)
        {
            for (int i = 0; i < count; i++)
                controller.AddToPlaylist(new Uri(Path.Combine(Path.GetTempPath(), "item" + i + ".mp4")));
            return controller.Playlist.ToArray();
        }

        /// <summary>
        /// The wait ensures the controller has listed the device before a test switches to it or
        /// plays on it.
        /// </summary>
        PlaybackDevice AddDevice(string identity, double priority)
        {
            var device = support.Detector.Add(identity, priority);
            TestSupport.WaitUntil(() => controller.GetPlaybackDevice(device.Guid) != null, identity + " is listed");
            return device;
        }

        PlaybackState StateOf(MediaItem item) => controller.GetPlaybackStateForMediaItem(item.Guid);

        [Test]
        public void PlaysPausesResumesAndAdvancesOnceWhenAnItemFinishes()
        {
            Assert.That(controller.StreamingProblems, Is.Empty);
            AddDevice("tv", 1);
            var items = AddFiles(3);
            controller.StartPlaying(items[0].Guid, true);
            // Checked without waiting: with this device support, StartPlaying has already marked
            // the item Playing when it returns.
            Assert.That(StateOf(items[0]), Is.EqualTo(PlaybackState.Playing));

            controller.PausePlayback();
            Assert.That(StateOf(items[0]), Is.EqualTo(PlaybackState.Paused));
            Assert.That(controller.CanStartPlayback(), Is.True);
            controller.StartPlayback(false);
            TestSupport.WaitUntil(() => StateOf(items[0]) == PlaybackState.Playing, "it resumes");

            var first = support.LastController;
            // Two finish signals for the same item must move playback on by only one item, so the
            // index ends at 1, not 2.
            first.Finish();
            first.Finish();
            TestSupport.WaitUntil(() => StateOf(items[1]) == PlaybackState.Playing, "the next item plays");
            System.Threading.Thread.Sleep(200);
            Assert.That(controller.CurrentPlaylistIndex, Is.EqualTo(1));
            Assert.That(first.IsStopped, Is.True);

            controller.StopPlayback();
            Assert.That(controller.IsAnyMediaPlaying(), Is.False);
        }

        [Test]
        public void ReordersRemovesAndStopsAtThePlaylistEndsUnlessLooping()
        {
            AddDevice("tv", 1);
            var items = AddFiles(3);
            // Moving index 0 to index 2 turns [0, 1, 2] into [1, 2, 0].
            controller.ReorderPlaylist(0, 2);
            Assert.That(controller.Playlist, Is.EqualTo(new[] { items[1], items[2], items[0] }));
            controller.RemoveMediaItem(items[2].Guid);
            Assert.That(controller.Playlist, Is.EqualTo(new[] { items[1], items[0] }));

            // Plays index 1, which is items[0] and the last entry, so without looping there is no
            // next item, and MoveToNextMediaItem leaves the index and state as they are.
            controller.StartPlaying(1);
            Assert.That(StateOf(items[0]), Is.EqualTo(PlaybackState.Playing));
            Assert.That(controller.CanMoveToNextMediaItem(), Is.False);
            controller.MoveToNextMediaItem();
            Assert.That(controller.CurrentPlaylistIndex, Is.EqualTo(1));
            Assert.That(StateOf(items[0]), Is.EqualTo(PlaybackState.Playing));

            controller.MoveToPreviousMediaItem();
            Assert.That(StateOf(items[1]), Is.EqualTo(PlaybackState.Playing));
            // At index 0, going back without looping keeps index 0.
            controller.MoveToPreviousMediaItem();
            Assert.That(controller.CurrentPlaylistIndex, Is.EqualTo(0));

            UserPreferences.LoopMode = true;
            Assert.That(controller.CanMoveToPreviousMediaItem(), Is.True);
            // With looping, going back from index 0 wraps to the last item, items[0], and going
            // forward from the last item wraps to index 0, items[1].
            controller.MoveToPreviousMediaItem();
            Assert.That(StateOf(items[0]), Is.EqualTo(PlaybackState.Playing));
            controller.MoveToNextMediaItem();
            Assert.That(StateOf(items[1]), Is.EqualTo(PlaybackState.Playing));
            Assert.That(controller.CurrentPlaylistIndex, Is.EqualTo(0));
        }

        [Test]
        public void RemovingAnItemBeforeThePlayingOneKeepsTheNextItemNext()
        {
            AddDevice("tv", 1);
            var items = AddFiles(3);
            controller.StartPlaying(1);
            // Removing an item before the playing one shifts the playing index from 1 to 0, so the
            // next item is still items[2].
            controller.RemoveMediaItem(items[0].Guid);
            Assert.That(controller.CurrentPlaylistIndex, Is.EqualTo(0));
            controller.MoveToNextMediaItem();
            Assert.That(StateOf(items[2]), Is.EqualTo(PlaybackState.Playing));
        }

        [Test]
        public void ADepartedOrRefusingDeviceHandsPlaybackToTheNextDevice()
        {
            var preferred = AddDevice("preferred", 0);
            var other = AddDevice("other", 1);
            var items = AddFiles(1);
            controller.SwitchActiveDevice(other);
            controller.StartPlaying(items[0].Guid, true);
            Assert.That(support.LastController.PlaybackDevice, Is.SameAs(other));

            // When the active device departs, the session moves to the one device left and the
            // item keeps playing.
            support.Detector.Remove("other");
            TestSupport.WaitUntil(() => controller.GetPlaybackDevice(other.Guid) == null, "the departed device is dropped");
            Assert.That(support.LastController.PlaybackDevice, Is.SameAs(preferred));
            Assert.That(StateOf(items[0]), Is.EqualTo(PlaybackState.Playing));

            string message = null;
            controller.OnShowMessageToUser += text => message = text;
            // A refused connection reports a message naming the device and leaves nothing playing.
            support.LastController.Fail(PlaybackFailureReason.DeviceConnectionDenied);
            Assert.That(message, Is.EqualTo("Connection to the device 'preferred' was unsuccessful"));
            Assert.That(controller.IsAnyMediaPlaying(), Is.False);
        }

        /// <summary>
        /// The in-window player's controller runs through the WPF dispatcher's Invoke, which Mono
        /// does not implement; its device is found as App registers it.
        /// </summary>
        [Test]
        public void TheWindowDeviceIsFoundWithThePlayerAppHandsOn()
        {
            var player = new Vlc.DotNet.Wpf.VlcControl();
            // The player handed in is the one the window device exposes as WpfPlayer; both are
            // cast to object for the reference check.
            OnScreenDeviceSupport.Initialize(() => player);
            var onScreen = new MainController();
            onScreen.RegisterDeviceSupport(new OnScreenDeviceSupport());
            TestSupport.StartDetectors(onScreen);

            TestSupport.WaitUntil(() => onScreen.SelectedDevice != null, "the window device is found");
            Assert.That(onScreen.SelectedDevice.DeviceType, Is.EqualTo(PlaybackDeviceType.IntegratedWindow));
            Assert.That((object)onScreen.SelectedDevice.WpfPlayer, Is.SameAs((object)player));
        }

        [Test]
        public void PausedDetectionIsPassedToEveryDetector()
        {
            // Setting the flag on the controller passes it to the registered detector straight
            // away.
            controller.IsDeviceDetectionPaused = true;
            Assert.That(support.Detector.IsPaused, Is.True);
        }

        [Test]
        public void UnlicensedScreenFallsBackFromTheDeviceAndResetTrialRewinds()
        {
            var preferred = AddDevice("preferred", 0);
            var other = AddDevice("other", 1);
            var items = AddFiles(2);
            controller.SwitchActiveDevice(other);
            // A saved position, so that ResetTrial can be shown to clear it to 0.
            items[1].LatestPosition = 0.5;
            controller.StartPlaying(items[1].Guid, false);

            // After the unlicensed screen, playback moves from the chosen device to the other
            // listed device.
            controller.NotifyUnlicensedScreenShown();
            Assert.That(support.LastController.PlaybackDevice, Is.SameAs(preferred));

            // ResetTrial stops playback, sets every item's LatestPosition to 0 and moves the
            // playlist back to index 0.
            controller.ResetTrial();
            Assert.That(controller.IsAnyMediaPlaying(), Is.False);
            Assert.That(items.Select(item => item.LatestPosition), Is.All.EqualTo(0.0));
            Assert.That(controller.CurrentPlaylistIndex, Is.EqualTo(0));
        }
    }
}
