/*
 * Stands in for a real device type in MainController tests: TestDeviceSupport hands out one
 * TestDeviceDetector for its whole life and a new TestPlaybackController for each playback,
 * keeping the newest in LastController. A test adds or removes devices through the detector. Each
 * controller changes state at once: Start gives Playing, Stop gives Queued, Pause gives Paused and
 * Resume gives Playing. The finished and failed events are raised only when a test calls Finish or
 * Fail.
 */
using System;
using ValmeTec.Chunking;
using ValmeTec.Devices;
using ValmeTec.Types;

namespace ValmeTec.Tests
{
    /// <summary>
    /// A device support for MainController's own rules: its detector reports the devices a test
    /// adds, and its controller plays at once and finishes when the test says so. (The in-window
    /// player runs through the WPF dispatcher's Invoke, which Mono does not implement.)
    /// </summary>
    class TestDeviceSupport : IDeviceSupport
    {
        public readonly TestDeviceDetector Detector = new TestDeviceDetector();
        /// <summary>
        /// Replaced on every CreatePlaybackController call, so it refers only to the newest
        /// controller.
        /// </summary>
        public TestPlaybackController LastController;

        public PlaybackDeviceType SupportedDeviceType => PlaybackDeviceType.FakeAppleTv;
        public IDeviceDetector CreateDeviceDetector() => Detector;
        public IPlaybackController CreatePlaybackController(ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
            => LastController = new TestPlaybackController(chunkManager, playbackDevice, mediaItem, playbackState);
        public void Initialize() { }
        public void Shutdown() { }
    }

    class TestDeviceDetector : DeviceDetectorBase
    {
        public override bool IsPaused { get; set; }
        public override void Start() { }
        public override void Stop() { }

        public PlaybackDevice Add(string identity, double priority)
        {
            // The identity is passed for both of the first two arguments; all test devices share
            // the loopback address and differ only in identity and priority.
            var device = new PlaybackDevice(identity, identity, PlaybackDeviceType.FakeAppleTv, System.Net.IPAddress.Loopback, priority);
            addDevice(device);
            return device;
        }

        public void Remove(string identity) => removeDevice(identity);
    }

    class TestPlaybackController : PlaybackControllerBase
    {
        public TestPlaybackController(ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
            : base(chunkManager, playbackDevice, mediaItem, playbackState) { }

        public bool IsStopped;

        public override void Start(double playbackPosition)
        {
            // base.Start runs first, then the state becomes Playing with no delay.
            base.Start(playbackPosition);
            updatePlaybackState(PlaybackState.Playing);
        }

        public override void Stop() { IsStopped = true; updatePlaybackState(PlaybackState.Queued); }
        public override void Pause() => updatePlaybackState(PlaybackState.Paused);
        public override void Resume() => updatePlaybackState(PlaybackState.Playing);
        public override bool CanSeek => true;
        /// <summary>
        /// Stores the seconds divided by 100: a seek to 50 seconds sets _playbackPosition to 0.5.
        /// </summary>
        public override void SeekToPosition(TimeSpan playPosition) => _playbackPosition = playPosition.TotalSeconds / 100;
        public override bool CanProceedToNextFile => false;
        public override bool SupportsVolumeSetting => false;
        public override double CurrentVolume { get; set; }
        public override void Dispose() { }

        public void Finish()
        {
            // The state becomes Finished before the event is raised, so handlers already see the
            // finished state.
            updatePlaybackState(PlaybackState.Finished);
            firePlaybackFinished();
        }

        public void Fail(PlaybackFailureReason reason) => firePlaybackFailed(reason);
    }
}
