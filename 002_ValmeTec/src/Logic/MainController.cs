/*
 * Coordinates media playback across playback devices that detectors find at runtime, using one
 * playlist, a set of known devices and at most one active playback controller, all guarded by
 * m_LockObject. RegisterDeviceSupport wires each device type's detector and controller factory,
 * and detectors then report devices appearing or disappearing. Playback requests choose a device
 * and build a controller through that device type's IDeviceSupport; the controller's finish,
 * failure, state and streaming events flow back here to advance the playlist, switch devices or
 * notify listeners. Many events are raised on a thread-pool thread or the UI dispatcher rather
 * than inline. Support must be registered before StartController, which starts only the detectors
 * registered at that point, and StopController tears everything down; license, update and Bonjour
 * state are mostly passed through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Cove.Utils;
using ValmeTec.Chunking;
using ValmeTec.Devices;
using ValmeTec.Types;
using ValmeTec.Utils;
using ValmeTec.ViewModel;

namespace ValmeTec.Logic
{
    public class MainController
    {
        /// <summary>
        /// Guards the playlist, device set, active controller, selection and streaming problems;
        /// methods named Internal or Inner, and those marked with a lock comment, expect the caller
        /// to hold it already.
        /// </summary>
        private readonly object m_LockObject = new object();

        /// <summary>
        /// Handed to every playback controller created in CreatePlaybackControllerInner.
        /// </summary>
        private readonly ChunkManager m_ChunkManager;
        /// <summary>
        /// Both maps are keyed by device type and filled together by RegisterDeviceSupport, so a
        /// controller can only be built for a registered type.
        /// </summary>
        private readonly Dictionary<PlaybackDeviceType, IDeviceSupport> m_DeviceSupportMap;
        private readonly Dictionary<PlaybackDeviceType, IDeviceDetector> m_DeviceDetectorMap;

        /// <summary>
        /// The single active controller; null means nothing is loaded, which IsAnyMediaPlaying and
        /// most getters test.
        /// </summary>
        private IPlaybackController m_PlaybackController;
        /// <summary>
        /// Keyed by device Guid; an entry is replaced when a detector reports a changed device and
        /// removed when it departs.
        /// </summary>
        private readonly Dictionary<Guid, PlaybackDevice> m_PlaybackDeviceSet;

        /// <summary>
        /// Not kept strictly in range: removing the last items can leave it equal to Count, so
        /// readers check the upper bound.
        /// </summary>
        private int m_CurrentPlaylistIndex;
        private readonly List<MediaItem> m_Playlist;

        /// <summary>
        /// Guid.Empty means no device is selected, and then the Can* methods report false.
        /// </summary>
        private Guid m_SelectedDeviceId;
        /// <summary>
        /// Replaced with a new set rather than mutated, so copies handed out by StreamingProblems
        /// stay stable.
        /// </summary>
        private HashSet<VideoStreamingProblem> m_LatestStreamingProblems;

        private readonly LicenseManager m_LicenseManager;
        private readonly UpdateSystem m_UpdateSystem;
        private readonly BonjourDetector m_BonjourDetector;
        /// <summary>
        /// Update-system start task, which StopController waits on for a bounded time.
        /// </summary>
        private Task m_InitTask;

        /// <summary>
        /// Mirrors the pause flag last pushed to every detector.
        /// </summary>
        private bool m_IsDeviceDetectionPaused;

        public event EventHandler OnPlaybackDevicesChanged;
        public event EventHandler OnPlaylistChanged;
        public event EventHandler OnPlaybackStateChanged;
        public event EventHandler OnActiveDeviceChanged;
        public event Action<MediaItem, PlaybackDevice> OnMediaPlaybackStartedOnDevice;
        public event EventHandler OnStreamingProblemChanged;
        public event Action<string> OnShowMessageToUser;
        public event Action OnLicenseChanged;
        public event Action OnUpdateStatusChanged;
        public event Action OnBonjourStatusChanged;

        /// <summary>
        /// Sets up chunking styles, license, update and Bonjour components and hooks their events;
        /// device support is added afterwards through RegisterDeviceSupport.
        /// </summary>
        public MainController()
        {
            m_ChunkManager = new ChunkManager();
            m_ChunkManager.RegisterChunkingStyle("Mp4_5_720", new VideoSegmentBladeFactory("ultrafast", 5, 720));
            m_ChunkManager.RegisterChunkingStyle("Mp4_5_1080", new VideoSegmentBladeFactory("ultrafast", 5, 1080));
            m_DeviceSupportMap = new Dictionary<PlaybackDeviceType, IDeviceSupport>();
            m_DeviceDetectorMap = new Dictionary<PlaybackDeviceType, IDeviceDetector>();

            m_PlaybackDeviceSet = new Dictionary<Guid, PlaybackDevice>();
            m_Playlist = new List<MediaItem>();
            m_SelectedDeviceId = Guid.Empty;
            m_LatestStreamingProblems = new HashSet<VideoStreamingProblem>();

            m_LicenseManager = new LicenseManager();
            m_UpdateSystem = new UpdateSystem(m_LicenseManager, AppConstants.SoftwareUpdatesUri);
            m_BonjourDetector = new BonjourDetector();

            m_LicenseManager.OnLicenseChanged += LicenseManager_OnLicenseChanged;
            m_UpdateSystem.OnUpdateStatusChanged += UpdateSystem_OnStatusChanged;
            m_BonjourDetector.OnStatusChanged += BonjourDetector_OnStatusChanged;

            // Network address and availability changes are both forwarded to every registered
            // detector so it can resync.
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailableChanged;
        }

        private void OnNetworkChanged(object _1, EventArgs _2)
        {
            // resync
            NotifyNetworkChanged();
        }

        private void OnNetworkAvailableChanged(object _1, NetworkAvailabilityEventArgs _2)
        {
            // resync
            NotifyNetworkChanged();
        }

        /// <summary>
        /// Only a transition to InstalledAndRunning triggers a detector resync; the status event
        /// itself is raised after the lock is released.
        /// </summary>
        private void BonjourDetector_OnStatusChanged()
        {
            lock (m_LockObject)
            {
                if (m_BonjourDetector.Status == BonjourStatus.InstalledAndRunning)
                    NotifyNetworkChanged();
            }

            OnBonjourStatusChanged_Invoke();
        }

        /// <summary>
        /// Runs without taking the lock when called from the network handlers, and inside it when
        /// called from the Bonjour handler.
        /// </summary>
        private void NotifyNetworkChanged()
        {
            foreach (IDeviceDetector deviceDetector in m_DeviceDetectorMap.Values)
                deviceDetector.NotifyNetworkChanged();
        }

        /// <summary>
        /// The getter reads without the lock; the setter pushes the value to detectors only when it
        /// actually changes.
        /// </summary>
        public bool IsDeviceDetectionPaused
        {
            get => m_IsDeviceDetectionPaused;
            set
            {
                lock (m_LockObject)
                {
                    if (m_IsDeviceDetectionPaused != value)
                    {
                        m_IsDeviceDetectionPaused = value;

                        foreach (IDeviceDetector deviceDetector in m_DeviceDetectorMap.Values)
                            deviceDetector.IsPaused = m_IsDeviceDetectionPaused;
                    }
                }
            }
        }

        /// <summary>
        /// A second registration for the same device type makes Dictionary.Add throw on the
        /// detector map, before the support map is touched.
        /// </summary>
        public void RegisterDeviceSupport(IDeviceSupport deviceSupport)
        {
            IDeviceDetector deviceDetector = deviceSupport.CreateDeviceDetector();
            deviceDetector.OnDeviceDetected += OnPlaybackDeviceFound;
            m_DeviceDetectorMap.Add(deviceSupport.SupportedDeviceType, deviceDetector);

            m_DeviceSupportMap.Add(deviceSupport.SupportedDeviceType, deviceSupport);
            deviceDetector.OnDeviceDisappeared += OnPlaybackDeviceDeparted;
        }

        /// <summary>
        /// Returns the stored instance for the desired device's Guid when it is still known,
        /// otherwise a priority-based fallback, or null for null input.
        /// </summary>
        public PlaybackDevice GetPlaybackDeviceOrFallbackDevice(PlaybackDevice desiredDevice)
        {
            lock (m_LockObject)
            {
                return GetPlaybackDeviceOrFallbackDeviceInternal(desiredDevice);
            }
        }

        /// <summary>
        /// Lower Priority values rank higher here. The fallback takes the device with the largest
        /// Priority not above the desired one: desired priority 3 with remaining devices at 1, 2
        /// and 5 keeps 1 and 2 and returns the 2 device, and with none at or below 3 it returns
        /// null. Unlike GetHighestPriorityDeviceInternal, this path does not filter out unavailable
        /// devices.
        /// </summary>
        private PlaybackDevice GetPlaybackDeviceOrFallbackDeviceInternal(PlaybackDevice initialPlaybackDevice)
        {
            if (initialPlaybackDevice == null)
                return null;
            return m_PlaybackDeviceSet.ContainsKey(initialPlaybackDevice.Guid) ? m_PlaybackDeviceSet[initialPlaybackDevice.Guid] :
                // Fallback device with next highest priority
                GetPlaybackDeviceWithNextHighestPriorityInner(initialPlaybackDevice.Priority);
        }

        /// <summary>
        /// Hands CreatePlaybackController to Utilities.ExecuteAtomicWhenPossible together with
        /// m_LockObject, the lock that method expects its caller to hold.
        /// </summary>
        public void SwitchActiveDevice(PlaybackDevice desiredDevice)
        {
            Action playbackControllerCreator = () => CreatePlaybackController(desiredDevice);
            Utilities.ExecuteAtomicWhenPossible(m_LockObject, playbackControllerCreator);
        }

        // lock m_LockObject
        private void CreatePlaybackController(PlaybackDevice initialPlaybackDevice)
        {
            // Resolves the requested device against the current set, then exits early when there
            // is nothing to switch to or it is already selected.
            PlaybackDevice desiredDevice = GetPlaybackDeviceOrFallbackDeviceInternal(initialPlaybackDevice);

            if (desiredDevice == null && m_SelectedDeviceId == Guid.Empty)
                // Nothing to switch to
                return;

            if (desiredDevice != null && m_SelectedDeviceId == desiredDevice.Guid)
                // We are already on the desired device
                return;

            // Captured before the old controller is released, because releasing it sets
            // m_PlaybackController to null and ActiveMediaItem would then return null.
            MediaItem latestMediaItem = ActiveMediaItem;

            // If playback has already started, stop it because we're switching devices.
            if (m_PlaybackController != null)
            {
                // Releasing stores the item's current position into LatestPosition, which the
                // recreated controller below resumes from.
                DeactivateAndReleasePlaybackController(m_PlaybackController);
            }

            // With no resolvable device the selection is cleared and playback stays stopped.
            m_SelectedDeviceId = desiredDevice != null ? desiredDevice.Guid : Guid.Empty;

            // A new controller is built only if something was playing before the switch; an idle
            // switch just changes the selection.
            if (latestMediaItem != null && desiredDevice != null)
                CreatePlaybackControllerInner(latestMediaItem, latestMediaItem.LatestPosition, desiredDevice);

            Task.Run(() => OnPlaybackDevicesChanged_Invoke());
        }

        /// <summary>
        /// Media item of the active controller, or null when none is loaded.
        /// </summary>
        public MediaItem ActiveMediaItem
        {
            get
            {
                MediaItem mediaItem = null;
                Utilities.ExecuteAtomicWhenPossible(m_LockObject, () => mediaItem = GetActiveMediaItemInternal());
                return mediaItem;
            }
        }

        private MediaItem GetActiveMediaItemInternal()
        {
            if (m_PlaybackController != null)
                return m_PlaybackController.MediaItem;
            return null;
        }

        /// <summary>
        /// Treats PlaybackPosition as a fraction of MediaDuration: a 200 s item at 0.25 gives 50 s,
        /// and ProportionBetween of those seconds over 0 to 200 becomes the item's LatestPosition.
        /// </summary>
        private void RememberMediaPosition(IPlaybackController playbackController)
        {
            TimeSpan existingDuration = playbackController.MediaDuration;
            double position = playbackController.PlaybackPosition;
            TimeSpan playbackPositionTimeSpan = TimeSpan.FromSeconds((existingDuration.TotalSeconds * position));

            Devel.LogInfo("Remembering playback position for {0}", playbackController.PlaybackDevice.Name);

            if ((existingDuration - playbackPositionTimeSpan) < TimeSpan.FromSeconds(3))
            {
                position = 0;
            }

            // Zero or MaxValue duration means it is not known yet, so LatestPosition is left
            // unchanged.
            if (existingDuration == TimeSpan.Zero || existingDuration == TimeSpan.MaxValue)
            {
                Devel.LogInfo("Playback position can't be calculated - duration not yet known for {0}",
                    playbackController.PlaybackDevice.Name);
                return;
            }

            Devel.LogInfo("Position is {0} out of {1} on {2}",
                playbackPositionTimeSpan.TotalSeconds, existingDuration.TotalSeconds,
                playbackController.PlaybackDevice.Name);
            var newProportion = MathUtils.ProportionBetween(playbackPositionTimeSpan.TotalSeconds, 0, existingDuration.TotalSeconds);
            playbackController.MediaItem.LatestPosition = newProportion;
        }

        public bool IsLicensed { get { lock (m_LockObject) return m_LicenseManager.IsLicensed; } }

        public string LicensedTo { get { lock (m_LockObject) return m_LicenseManager.LicensedTo; } }

        public bool IsInvalidLicensePresent
        {
            get
            {
                lock (m_LockObject)
                {
                    return m_LicenseManager.IsInvalidLicensePresent;
                }
            }
        }

        /// <summary>
        /// License changes come back through LicenseManager_OnLicenseChanged and are re-raised as
        /// OnLicenseChanged.
        /// </summary>
        public void UpdateLicense(byte[] licenseData)
        {
            lock (m_LockObject)
                m_LicenseManager.UpdateLicense(licenseData);
        }

        private void LicenseManager_OnLicenseChanged()
        {
            OnLicenseChanged_Invoke();
        }

        private void OnLicenseChanged_Invoke()
        {
            if (OnLicenseChanged != null)
                OnLicenseChanged();
        }

        /// <summary>
        /// Moves playback to the top-priority available device, the same response used when the
        /// active device departs.
        /// </summary>
        public void NotifyUnlicensedScreenShown()
        {
            lock (m_LockObject)
                RespondToDepartedPlaybackDevice();
        }

        /// <summary>
        /// True only when a controller exists and its device is not the IntegratedWindow type.
        /// </summary>
        public bool IsVideoPlayingOnExternalDisplay
        {
            get
            {
                lock (m_LockObject)
                    return (m_PlaybackController != null && m_PlaybackController.PlaybackDevice.DeviceType != PlaybackDeviceType.IntegratedWindow);
            }
        }

        /// <summary>
        /// Without a controller these report false and 0.0, and the volume setter does nothing.
        /// </summary>
        public bool CurrentDeviceSupportsVolumeSetting
        {
            get
            {
                lock (m_LockObject)
                    return m_PlaybackController != null ? m_PlaybackController.SupportsVolumeSetting : false;
            }
        }

        public double CurrentDeviceVolume
        {
            get
            {
                lock (m_LockObject)
                    return m_PlaybackController == null ? 0.0 : m_PlaybackController.CurrentVolume;
            }
            set
            {
                lock (m_LockObject)
                {
                    if (m_PlaybackController != null)
                        m_PlaybackController.CurrentVolume = value;
                }
            }
        }

        /// <summary>
        /// Read without the lock.
        /// </summary>
        public Guid SelectedDeviceId { get { return m_SelectedDeviceId; } }

        /// <summary>
        /// The first IntegratedWindow device is the fallback; the result is null if the selection
        /// is stale and no such device exists.
        /// </summary>
        public PlaybackDevice SelectedDevice
        {
            get
            {
                lock (m_LockObject)
                {
                    // Fall back to the integrated window
                    return m_SelectedDeviceId == Guid.Empty || !m_PlaybackDeviceSet.ContainsKey(m_SelectedDeviceId) ?
                        m_PlaybackDeviceSet.Values.FirstOrDefault(device => device.DeviceType == PlaybackDeviceType.IntegratedWindow) :
                        m_PlaybackDeviceSet[m_SelectedDeviceId];
                }
            }
        }

        /// <summary>
        /// These update and Bonjour pass-throughs read without taking m_LockObject.
        /// </summary>
        public List<Squirrel.ReleaseEntry> AvailableSoftwareUpdates { get { return m_UpdateSystem.AvailableSoftwareUpdates; } }
        public UpdateSystem UpdateSystem { get { return m_UpdateSystem; } }
        public SoftwareUpdateStatus SoftwareUpdateStatus { get { return m_UpdateSystem.Status; } }

        private void UpdateSystem_OnStatusChanged()
        {
            OnUpdateStatusChanged_Invoke();
        }

        private void OnUpdateStatusChanged_Invoke()
        {
            if (OnUpdateStatusChanged != null)
                OnUpdateStatusChanged();
        }

        public bool IsFirstRun { get; set; }
        public BonjourStatus BonjourStatus { get { return m_BonjourDetector.Status; } }

        private void OnBonjourStatusChanged_Invoke()
        {
            if (OnBonjourStatusChanged != null)
                OnBonjourStatusChanged();
        }

        /// <summary>
        /// Runs on a thread-pool thread; the returned task is not awaited here.
        /// </summary>
        public void ApplySoftwareUpdate()
        {
            Task.Run(() => m_UpdateSystem.ApplySoftwareUpdate(null));
        }

        /// <summary>
        /// Each invoke helper checks for subscribers first; EventHandler events pass this as sender
        /// and null args.
        /// </summary>
        private void OnPlaybackDevicesChanged_Invoke()
        {
            if (OnPlaybackDevicesChanged != null)
                OnPlaybackDevicesChanged(this, null);
        }

        private void OnPlaylistChanged_Invoke()
        {
            if (OnPlaylistChanged != null)
                OnPlaylistChanged(this, null);
        }

        private void OnPlaybackStateChanged_Invoke()
        {
            if (OnPlaybackStateChanged != null)
                OnPlaybackStateChanged(this, null);
        }

        private void OnActiveDeviceChanged_Invoke()
        {
            if (OnActiveDeviceChanged != null)
                OnActiveDeviceChanged(this, null);
        }

        private void OnStreamingProblemChanged_Invoke()
        {
            if (OnStreamingProblemChanged != null)
                OnStreamingProblemChanged(this, null);
        }

        private void OnMediaPlaybackStartedOnDevice_Invoke(MediaItem mediaItem, PlaybackDevice playbackDevice)
        {
            if (OnMediaPlaybackStartedOnDevice != null)
                OnMediaPlaybackStartedOnDevice(mediaItem, playbackDevice);
        }

        /// <summary>
        /// The message is formatted even when nobody listens, and a format string must match the
        /// number of args.
        /// </summary>
        private void OnShowMessageToUser_Invoke(string format, params object[] args)
        {
            string message = string.Format(format, args);
            if (OnShowMessageToUser != null)
                OnShowMessageToUser(message);
        }

        /// <summary>
        /// Any item other than the one loaded in the active controller is reported as Queued.
        /// </summary>
        public PlaybackState GetPlaybackStateForMediaItem(Guid mediaItemId)
        {
            lock (m_LockObject)
            {
                return (m_PlaybackController == null || m_PlaybackController.MediaItem.Guid != mediaItemId) ? PlaybackState.Queued : m_PlaybackController.PlaybackState;
            }
        }

        /// <summary>
        /// This lookup and the one below do not take the lock.
        /// </summary>
        public PlaybackDevice GetPlaybackDevice(Guid deviceId)
        {
            return m_PlaybackDeviceSet.ContainsKey(deviceId) ? m_PlaybackDeviceSet[deviceId] : null;
        }

        /// <summary>
        /// Unknown ids fall back to the lowest-Priority device that is not unavailable.
        /// </summary>
        public PlaybackDevice GetPlaybackDeviceOrTopPriorityDevice(Guid deviceId)
        {
            return m_PlaybackDeviceSet.ContainsKey(deviceId) ? m_PlaybackDeviceSet[deviceId] : GetHighestPriorityDeviceInternal();
        }

        /// <summary>
        /// Order matters: detectors start first so devices begin arriving, then licensing, the
        /// update system on a background task, and Bonjour. Failures while starting the update
        /// system are logged by StartUpdateSystemAsync.
        /// </summary>
        public async void StartController()
        {
            ValmeTec.Utils.StatisticsCollector.Start();

            // Start registered platform-specific device detectors
            foreach (IDeviceDetector deviceDetector in m_DeviceDetectorMap.Values)
                deviceDetector.Start();

            m_LicenseManager.Start();
            m_InitTask = Task.Run(() => StartUpdateSystemAsync());
            m_BonjourDetector.Start();
        }

        private async Task StartUpdateSystemAsync()
        {
            try
            {
                await m_UpdateSystem.Start();
            }
            catch (Exception e)
            {
                Devel.LogWarning(e, "Software update system failed to start");
            }
        }

        /// <summary>
        /// Everything runs under the lock, including the wait of up to 20000 ms for the
        /// update-system start, so other callers block during that time. The active controller is
        /// released first, so its position is remembered.
        /// </summary>
        public void StopController()
        {
            lock (m_LockObject)
            {
                // Stop all device detection
                foreach (IDeviceDetector deviceDetector in m_DeviceDetectorMap.Values)
                    deviceDetector.Stop();

                if (m_PlaybackController != null)
                    DeactivateAndReleasePlaybackController(m_PlaybackController);

                m_InitTask?.Wait(20000);

                if (m_UpdateSystem != null)
                    m_UpdateSystem.Stop();

                ValvaLio.Server.WebServer.Instance.Stop();
            }
        }

        public MediaItem GetMediaItem(Guid mediaItemId)
        {
            lock (m_LockObject)
                return InternalGetMediaItem(mediaItemId);
        }

        private MediaItem InternalGetMediaItem(Guid mediaItemId)
        {
            return m_Playlist.FirstOrDefault(mi => mi.Guid == mediaItemId);
        }

        /// <summary>
        /// An index at or past the end, for example after removing trailing items, yields null.
        /// </summary>
        public MediaItem CurrentMediaItem
        {
            get
            {
                lock (m_LockObject)
                    return m_CurrentPlaylistIndex < m_Playlist.Count ? m_Playlist[m_CurrentPlaylistIndex] : null;
            }
        }

        public int CurrentPlaylistIndex { get { lock (m_LockObject) return m_CurrentPlaylistIndex; } }

        public MediaItem GetMediaItemCurrentlyPlaying()
        {
            lock (m_LockObject)
                return GetMediaItemCurrentlyPlaying_Inner();
        }

        private MediaItem GetMediaItemCurrentlyPlaying_Inner()
        {
            return m_PlaybackController == null ? null : m_PlaybackController.MediaItem;
        }

        /// <summary>
        /// Clears every saved position so later playback starts from the beginning, and raises the
        /// state event synchronously while still holding the lock.
        /// </summary>
        public void ResetTrial()
        {
            lock (m_LockObject)
            {
                if (m_PlaybackController != null)
                {
                    DeactivateAndReleasePlaybackController(m_PlaybackController);
                    m_PlaybackController = null;
                }

                if (m_Playlist != null)
                {
                    foreach (var item in m_Playlist)
                        item.LatestPosition = 0.0;
                }

                m_CurrentPlaylistIndex = 0;
                OnPlaybackStateChanged_Invoke();
            }
        }

        public bool IsAnyMediaPlaying()
        {
            lock (m_LockObject)
                return IsAnyMediaPlaying_Inner();
        }
        private bool IsAnyMediaPlaying_Inner()
        {
            return m_PlaybackController != null;
        }

        /// <summary>
        /// Advancing and retreating only take effect when the computed index is inside the
        /// playlist.
        /// </summary>
        public void MoveToNextMediaItem()
        {
            lock (m_LockObject)
            {
                Advance();
            }
        }

        public void MoveToPreviousMediaItem()
        {
            lock (m_LockObject)
            {
                Retreat();
            }
        }

        /// <summary>
        /// Returns the controller's raw PlaybackPosition, which RememberMediaPosition treats as a
        /// fraction of the duration, with zero values when nothing is loaded.
        /// </summary>
        public double GetPlaybackPosition(out TimeSpan mediaDuration)
        {
            lock (m_LockObject)
            {
                if (m_PlaybackController == null)
                {
                    mediaDuration = TimeSpan.Zero;
                    return 0.0;
                }
                mediaDuration = m_PlaybackController.MediaDuration;
                return m_PlaybackController.PlaybackPosition;
            }
        }

        /// <summary>
        /// MaxValue signals that no media is loaded, the same value RememberMediaPosition treats as
        /// an unknown duration.
        /// </summary>
        public TimeSpan GetCurrentMediaDuration()
        {
            lock (m_LockObject)
            {
                if (m_PlaybackController != null)
                    return m_PlaybackController.MediaDuration;

                return TimeSpan.MaxValue;
            }
        }

        public void SetPlaybackPosition(TimeSpan newPosition)
        {
            lock (m_LockObject)
            {
                if (m_PlaybackController != null)
                    m_PlaybackController.SeekToPosition(newPosition);
            }
        }

        public void ReloadLicense()
        {
            m_LicenseManager.ReloadLicense();
        }

        /// <summary>
        /// Needs a selected device. With a controller, starting is allowed from Finished, Paused or
        /// Queued; without one, a non-empty playlist is enough.
        /// </summary>
        public bool CanStartPlayback()
        {
            lock (m_LockObject)
            {
                if (m_SelectedDeviceId == Guid.Empty)
                    return false;

                if (m_PlaybackController != null)
                {
                    PlaybackState state = m_PlaybackController.PlaybackState;
                    return state == PlaybackState.Finished || state == PlaybackState.Paused || state == PlaybackState.Queued;
                }

                return m_Playlist.Any();
            }
        }

        /// <summary>
        /// Needs at least two items and either loop mode or a current index before the last one:
        /// with 3 items at index 2 and no loop it returns false.
        /// </summary>
        public bool CanMoveToNextMediaItem()
        {
            lock (m_LockObject)
            {
                if (m_SelectedDeviceId == Guid.Empty)
                    return false;

                return m_Playlist.Count > 1 ? (UserPreferences.LoopMode || m_CurrentPlaylistIndex < m_Playlist.Count - 1) : false;
            }
        }

        /// <summary>
        /// Same rule mirrored at the front: index 0 without loop returns false.
        /// </summary>
        public bool CanMoveToPreviousMediaItem()
        {
            lock (m_LockObject)
            {
                if (m_SelectedDeviceId == Guid.Empty)
                    return false;

                return m_Playlist.Count > 1 ? (UserPreferences.LoopMode || m_CurrentPlaylistIndex > 0) : false;
            }
        }

        public bool CanPausePlayback()
        {
            lock (m_LockObject)
            {
                return m_SelectedDeviceId != Guid.Empty &&
                    (m_PlaybackController != null && m_PlaybackController.PlaybackState == PlaybackState.Playing);
            }
        }

        public bool CanStopPlayback()
        {
            lock (m_LockObject)
            {
                if (m_PlaybackController == null || m_SelectedDeviceId == Guid.Empty)
                    return false;

                PlaybackState state = m_PlaybackController.PlaybackState;
                return state == PlaybackState.Playing || state == PlaybackState.Paused;
            }
        }

        public void RestartApp()
        {
            m_UpdateSystem.RestartApp();
        }

        /// <summary>
        /// The thank-you message is shown whenever AttemptActivation returns without throwing.
        /// </summary>
        public void AttemptActivation(string licenseKey)
        {
            m_LicenseManager.AttemptActivation(licenseKey);
            OnShowMessageToUser_Invoke("Thank you for purchasing ValmeTec. Happy watching!");
        }

        /// <summary>
        /// Out-of-range indices are ignored by MoveToMediaItemAtIndex.
        /// </summary>
        public void StartPlaying(int indexToStartFrom)
        {
            lock (m_LockObject)
            {
                if (m_Playlist.Any())
                    MoveToMediaItemAtIndex(indexToStartFrom);
            }
        }

        /// <summary>
        /// Unknown ids are ignored; with startFromBeginning false the item resumes from its
        /// LatestPosition.
        /// </summary>
        public void StartPlaying(Guid mediaItemId, bool startFromBeginning)
        {
            lock (m_LockObject)
            {
                MediaItem mediaItem = InternalGetMediaItem(mediaItemId);
                if (mediaItem != null)
                    ProceedToPerformPlaybackWith(mediaItem, startFromBeginning);
            }
        }

        /// <summary>
        /// Queued on the UI dispatcher, so the call returns before playback actually begins.
        /// </summary>
        public void StartPlayback(bool startFromBeginning)
        {
            ValmeTec.Utils.DispatcherHelper.UIDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => StartPlaybackInternal(startFromBeginning)));
        }

        /// <summary>
        /// An existing controller is just resumed and startFromBeginning is ignored; otherwise
        /// playback starts at the first playlist item.
        /// </summary>
        private void StartPlaybackInternal(bool startFromBeginning)
        {
            lock (m_LockObject)
            {
                if (m_PlaybackController != null)
                {
                    m_PlaybackController.Resume();
                }
                else if (m_Playlist.Any())
                {
                    m_CurrentPlaylistIndex = 0;
                    ProceedToPerformPlaybackWith(m_Playlist.FirstOrDefault(), startFromBeginning);
                }
            }
        }

        public void StopPlayback()
        {
            lock (m_LockObject)
            {
                Stop();
            }
        }

        public void PausePlayback()
        {
            lock (m_LockObject)
            {
                if (m_PlaybackController != null)
                    m_PlaybackController.Pause();
            }
        }

        /// <summary>
        /// Appending does not move the current index; listeners are notified on a thread-pool
        /// thread.
        /// </summary>
        public void AddToPlaylist(Uri fileUri)
        {
            lock (m_LockObject)
            {
                var mediaItem = new MediaItem(fileUri);
                m_Playlist.Add(mediaItem);
                Task.Run((Action)OnPlaylistChanged_Invoke);
            }
        }

        /// <summary>
        /// Removing the current item leaves the index on the item that followed it and does not
        /// stop the active controller.
        /// </summary>
        public void RemoveMediaItem(Guid mediaItemId)
        {
            lock (m_LockObject)
            {
                MediaItem mediaItem = m_Playlist.FirstOrDefault(item => item.Guid == mediaItemId);
                if (mediaItem != null)
                {
                    // An item before the current one moves the current one down a place.
                    if (m_Playlist.IndexOf(mediaItem) < m_CurrentPlaylistIndex)
                        m_CurrentPlaylistIndex--;
                    m_Playlist.Remove(mediaItem);
                    Task.Run((Action)OnPlaylistChanged_Invoke);
                }
            }
        }

        /// <summary>
        /// The current item is tracked by reference and re-found after the move. With A,B,C,D and C
        /// current at 2, moving index 0 to 3 gives B,C,D,A with the index set to 1. insertIndex
        /// counts positions after the removal, and an invalid removeIndex leaves the list
        /// unchanged.
        /// </summary>
        public void ReorderPlaylist(int removeIndex, int insertIndex)
        {
            lock (m_LockObject)
            {
                MediaItem currentMediaItem = m_CurrentPlaylistIndex >= 0 && m_CurrentPlaylistIndex < m_Playlist.Count ? m_Playlist[m_CurrentPlaylistIndex] : null;

                MediaItem movedMediaItem = null;
                if (removeIndex >= 0 && removeIndex < m_Playlist.Count)
                {
                    movedMediaItem = m_Playlist[removeIndex];
                    m_Playlist.RemoveAt(removeIndex);
                }

                if (movedMediaItem != null)
                    m_Playlist.Insert(insertIndex, movedMediaItem);

                if (currentMediaItem != null)
                    m_CurrentPlaylistIndex = m_Playlist.IndexOf(currentMediaItem);

                Task.Run((Action)OnPlaylistChanged_Invoke);
            }
        }

        /// <summary>
        /// Both return snapshot copies, so callers can enumerate them without holding the lock.
        /// </summary>
        public IEnumerable<MediaItem> Playlist { get { lock (m_LockObject) return m_Playlist.ToList(); } }

        public IEnumerable<PlaybackDevice> PlaybackDevices { get { lock (m_LockObject) return m_PlaybackDeviceSet.Values.ToList(); } }

        /// <summary>
        /// Exposes the internal lock so outside code can group several calls atomically.
        /// </summary>
        public object SyncLock
        {
            get => m_LockObject;
        }

        /// <summary>
        /// When nothing is selected, the first IntegratedWindow device reported becomes the
        /// selection. A device is stored only if it is new or not Equals the stored one, so
        /// repeated identical reports raise no event.
        /// </summary>
        private void OnPlaybackDeviceFound(PlaybackDevice pbd)
        {
            lock (m_LockObject)
            {
                bool isNewlySelected = false;
                if (m_SelectedDeviceId == Guid.Empty && pbd.DeviceType == PlaybackDeviceType.IntegratedWindow)
                {
                    m_SelectedDeviceId = pbd.Guid;
                    isNewlySelected = true;
                }

                bool addOrUpdate = !m_PlaybackDeviceSet.ContainsKey(pbd.Guid) || !m_PlaybackDeviceSet[pbd.Guid].Equals(pbd);
                if (addOrUpdate)
                    m_PlaybackDeviceSet[pbd.Guid] = pbd;

                if (addOrUpdate || isNewlySelected)
                    Task.Run(() => OnPlaybackDevicesChanged_Invoke());
            }
        }

        /// <summary>
        /// Unknown devices are ignored, so a repeated departure is a no-op. If the departed device
        /// backs the active controller, playback is switched before the entry is removed from the
        /// set.
        /// </summary>
        private void OnPlaybackDeviceDeparted(PlaybackDevice pbd)
        {
            lock (m_LockObject)
            {
                if (m_PlaybackDeviceSet.ContainsKey(pbd.Guid))
                {
                    m_PlaybackDeviceSet[pbd.Guid].NotifyDisappeared();

                    if (m_PlaybackController != null && pbd.Guid == m_PlaybackController.PlaybackDevice.Guid)
                        RespondToDepartedPlaybackDevice();

                    m_PlaybackDeviceSet.Remove(pbd.Guid);
                    Task.Run(() => OnPlaybackDevicesChanged_Invoke());
                }
            }
        }

        /// <summary>
        /// Goes through CreatePlaybackController, which returns early if the top device is already
        /// the selected one.
        /// </summary>
        private void RespondToDepartedPlaybackDevice()
        {
            PlaybackDevice highestPriorityDevice = GetHighestPriorityDeviceInternal();
            CreatePlaybackController(highestPriorityDevice);
        }

        /// <summary>
        /// A null item stops playback. When no device is selected, the top-priority available
        /// device is selected first.
        /// </summary>
        private void ProceedToPerformPlaybackWith(MediaItem mediaItem, bool startFromBeginning)
        {
            if (mediaItem == null)
            {
                Stop();
                return;
            }

            m_CurrentPlaylistIndex = m_Playlist.IndexOf(mediaItem);

            if (m_SelectedDeviceId == Guid.Empty)
            {
                PlaybackDevice highestPriorityDevice = GetHighestPriorityDeviceInternal();
                if (highestPriorityDevice != null)
                    m_SelectedDeviceId = highestPriorityDevice.Guid;
            }

            // A controller that can chain files takes the new item directly; startFromBeginning is
            // ignored and no events are raised from here.
            if (m_PlaybackController != null && m_PlaybackController.CanProceedToNextFile)
            {
                m_PlaybackController.ProceedToNextFile(mediaItem);
                return;
            }

            // Otherwise the old controller is released, saving its position, and a new one starts
            // at 0 or at the item's LatestPosition.
            if (m_PlaybackController != null)
                DeactivateAndReleasePlaybackController(m_PlaybackController);

            double playbackPosition = startFromBeginning ? 0.0 : mediaItem.LatestPosition;

            // If the selected device is no longer in the set, nothing starts.
            if (m_PlaybackDeviceSet.ContainsKey(m_SelectedDeviceId))
                CreatePlaybackControllerInner(mediaItem, playbackPosition, m_PlaybackDeviceSet[m_SelectedDeviceId]);
        }

        /// <summary>
        /// Throws KeyNotFoundException if the device's type was never registered. The four handlers
        /// attached here are the same four detached in DeactivateAndReleasePlaybackController.
        /// </summary>
        private void CreatePlaybackControllerInner(MediaItem mediaItem, double playbackPosition, PlaybackDevice desiredDevice)
        {
            IDeviceSupport deviceSupport = m_DeviceSupportMap[desiredDevice.DeviceType];
            IPlaybackController newPlaybackController = deviceSupport.CreatePlaybackController(m_ChunkManager, desiredDevice, mediaItem, PlaybackState.Queued);

            newPlaybackController.OnPlaybackFailed += AttemptDeviceSwitch;
            newPlaybackController.OnPlaybackStateChanged += PlaybackController_OnPlaybackStateChanged;
            newPlaybackController.OnPlaybackFinished += OnPlaybackFinished;
            newPlaybackController.OnStreamingProblemChanged += PlaybackController_OnStreamingProblemChanged;

            // this must be set BEFORE to avoid situations
            // in which the playback controller finishes a media
            // item before we can start the playback controller,
            // and then OnPlaybackFinished will replace our new
            // controller
            m_PlaybackController = newPlaybackController;

            // Reset so problems reported by the previous controller do not carry over to the new
            // one.
            m_LatestStreamingProblems = new HashSet<VideoStreamingProblem>();

            newPlaybackController.Start(playbackPosition);

            // Listeners receive state, active-device and started events in that order on a
            // thread-pool thread.
            Task.Run(() =>
            {
                OnPlaybackStateChanged_Invoke();
                OnActiveDeviceChanged_Invoke();
                OnMediaPlaybackStartedOnDevice_Invoke(mediaItem, desiredDevice);
            });
        }

        private void PlaybackController_OnStreamingProblemChanged(IPlaybackController ipc)
        {
            lock (m_LockObject)
            {
                NewStreamingProblems(ipc.StreamingProblems);
            }
        }

        /// <summary>
        /// Forwarded without taking the lock.
        /// </summary>
        private void PlaybackController_OnPlaybackStateChanged(IPlaybackController ipc)
        {
            OnPlaybackStateChanged_Invoke();
        }

        public HashSet<VideoStreamingProblem> StreamingProblems
        {
            get
            {
                lock (m_LockObject)
                {
                    return new HashSet<VideoStreamingProblem>(this.m_LatestStreamingProblems);
                }
            }
        }

        /// <summary>
        /// Sets are equal when the counts match and no new element is missing from the old set:
        /// {A,B} against {B,A} counts as the same, {A} against {B} does not. A copy is stored so
        /// later changes by the controller cannot alter it.
        /// </summary>
        private void NewStreamingProblems(HashSet<VideoStreamingProblem> latestStreamingProblem)
        {
            bool isSameAsExisting = latestStreamingProblem.Count == m_LatestStreamingProblems.Count && !latestStreamingProblem.Except(m_LatestStreamingProblems).Any();
            if (!isSameAsExisting)
            {
                m_LatestStreamingProblems = new HashSet<VideoStreamingProblem>(latestStreamingProblem);

                Task.Run(() => OnStreamingProblemChanged_Invoke());
            }
        }

        /// <summary>
        /// Denied or lost connections are treated like a departure of the device, which moves
        /// playback to a fallback device. A source video error skips to the next item. Any other
        /// reason is ignored.
        /// </summary>
        private void AttemptDeviceSwitch(IPlaybackController ipc, PlaybackFailureReason reason)
        {
            switch (reason)
            {
                case PlaybackFailureReason.DeviceConnectionDenied:
                    OnShowMessageToUser_Invoke("Connection to the device '{0}' was unsuccessful", ipc.PlaybackDevice.Name);
                    OnPlaybackDeviceDeparted(ipc.PlaybackDevice);
                    break;
                case PlaybackFailureReason.SourceVideoErrorEncountered:
                    OnShowMessageToUser_Invoke("There was a problem with the media item being played");
                    MarkAsFullyWatched(ipc.MediaItem);
                    break;
                case PlaybackFailureReason.DeviceConnectionLost:
                    OnShowMessageToUser_Invoke("Connection to the device '{0}' was lost", ipc.PlaybackDevice.Name);
                    OnPlaybackDeviceDeparted(ipc.PlaybackDevice);
                    break;
            }
        }

        /// <summary>
        /// Advances from the current playlist index.
        /// </summary>
        private void MarkAsFullyWatched(MediaItem mediaItem)
        {
            lock (m_LockObject)
                Advance();
        }

        /// <summary>
        /// The controller is not stopped from inside its own event; the work is queued on the UI
        /// dispatcher instead. Both items use Normal priority, so the playlist event runs after the
        /// stop and advance.
        /// </summary>
        private void OnPlaybackFinished(IPlaybackController pbc, MediaItem _1)
        {
            ValmeTec.Utils.DispatcherHelper.UIDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                lock (m_LockObject)
                {
                    Stop();
                    Advance();
                }
            }));
            ValmeTec.Utils.DispatcherHelper.UIDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => OnPlaylistChanged_Invoke()));
        }

        /// <summary>
        /// Without loop mode, finishing the last item gives an index equal to Count, which
        /// MoveToMediaItemAtIndex ignores, so playback stays stopped.
        /// </summary>
        private void Advance()
        {
            var currentPlaylistIndex = GetNextPlaylistIndex();
            MoveToMediaItemAtIndex(currentPlaylistIndex);
        }

        private void Retreat()
        {
            var currentPlaylistIndex = GetPreviousPlaylistIndex();
            MoveToMediaItemAtIndex(currentPlaylistIndex);
        }

        /// <summary>
        /// ProceedToPerformPlaybackWith already sets the index through IndexOf; it is set again
        /// here afterwards.
        /// </summary>
        private void MoveToMediaItemAtIndex(int currentPlaylistIndex)
        {
            if (currentPlaylistIndex < 0)
                return;
            if (currentPlaylistIndex >= m_Playlist.Count)
                return;

            MediaItem mediaItem = m_Playlist[currentPlaylistIndex];

            ProceedToPerformPlaybackWith(mediaItem, true);

            m_CurrentPlaylistIndex = currentPlaylistIndex;
        }

        /// <summary>
        /// In loop mode the index wraps: with 4 items at index 3 the next is 0. Without loop it
        /// becomes 4 and is rejected downstream.
        /// </summary>
        private int GetNextPlaylistIndex()
        {
            var isLoopMode = UserPreferences.LoopMode;
            return isLoopMode ? (m_CurrentPlaylistIndex + 1) % m_Playlist.Count : m_CurrentPlaylistIndex + 1;
        }

        /// <summary>
        /// In loop mode, with 4 items at index 0, the result is (0 - 1 + 4) % 4 = 3.
        /// </summary>
        private int GetPreviousPlaylistIndex()
        {
            var isLoopMode = UserPreferences.LoopMode;
            return isLoopMode ? (m_CurrentPlaylistIndex - 1 + m_Playlist.Count) % m_Playlist.Count : m_CurrentPlaylistIndex - 1;
        }

        /// <summary>
        /// The position is remembered first, while the controller can still report duration and
        /// position; it is then stopped, disposed and unhooked. The field is cleared no matter
        /// which controller was passed in, and every caller passes the active one.
        /// </summary>
        private void DeactivateAndReleasePlaybackController(IPlaybackController playbackController)
        {
            if (playbackController != null)
            {
                RememberMediaPosition(playbackController);

                playbackController.Stop();
                playbackController.Dispose();

                playbackController.OnPlaybackStateChanged -= PlaybackController_OnPlaybackStateChanged;
                playbackController.OnPlaybackFinished -= OnPlaybackFinished;
                playbackController.OnPlaybackFailed -= AttemptDeviceSwitch;
                playbackController.OnStreamingProblemChanged -= PlaybackController_OnStreamingProblemChanged;
                m_PlaybackController = null;
            }
        }

        // Stop playback and release the playback controller
        private void Stop()
        {
            // The state event is raised only if a controller was actually released, and it runs
            // synchronously under the caller's lock.
            if (m_PlaybackController != null)
            {
                DeactivateAndReleasePlaybackController(m_PlaybackController);

                OnPlaybackStateChanged_Invoke();
            }
        }

        public PlaybackDevice GetHighestPriorityDevice()
        {
            lock (m_LockObject)
                return GetHighestPriorityDeviceInternal();
        }

        /// <summary>
        /// Lowest Priority value among devices not marked unavailable, or null if there are none.
        /// </summary>
        private PlaybackDevice GetHighestPriorityDeviceInternal()
        {
            return m_PlaybackDeviceSet.Values.Where(
                // Exclude unavailable devices
                device => !device.IsUnavailable
                ).OrderBy(device => device.Priority).FirstOrDefault();
        }

        // lock m_LockObject
        private PlaybackDevice GetPlaybackDeviceWithNextHighestPriorityInner(double priority)
        {
            return m_PlaybackDeviceSet.Values.Where(
                pbd => pbd.Priority <= priority
                ).OrderBy(pbd => pbd.Priority).LastOrDefault();
        }

        public PlaybackDevice GetPlaybackDeviceWithNextHighestPriority(double priority)
        {
            lock (m_LockObject)
            {
                return GetPlaybackDeviceWithNextHighestPriorityInner(priority);
            }
        }

        /// <summary>
        /// Any id other than the current selection counts as switchable, including ids not in the
        /// device set.
        /// </summary>
        public bool CanSwitchToDevice(Guid desiredDeviceId)
        {
            lock (m_LockObject)
            {
                return m_SelectedDeviceId != desiredDeviceId;
            }
        }

        /// <summary>
        /// Returns -1 for an unknown id, because InternalGetMediaItem then yields null, which the
        /// playlist does not contain.
        /// </summary>
        public int GetPlaylistIndex(Guid mediaItemId)
        {
            lock (m_LockObject)
            {
                MediaItem mediaItem;
                mediaItem = InternalGetMediaItem(mediaItemId);
                return m_Playlist.IndexOf(mediaItem);
            }
        }
    }
}
