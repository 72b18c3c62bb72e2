/*
 * Presents the casting player's state to a WPF view: it wraps a MainController, exposes the
 * controller's device, playlist and track collections for binding, and turns user commands into
 * asynchronous player calls. Background notifications arrive through the MVVM Light messenger and
 * through System.Timers timers, and every handler moves onto the UI thread with DispatcherHelper
 * before it changes bound state. A shared seek position is refreshed each time PlayTimeText is
 * read and then reused by the remaining-time text and by seek start. Info and warning messages
 * share one text slot and hide themselves after five seconds, while a one-second timer runs the
 * auto-pause check for the whole life of the view-model. The parameterless constructor builds
 * placeholder collections with no controller, so only the controller-taking constructor gives
 * working commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using ValmeTec.Dragging;
using ValmeTec.Logic;
using ValmeTec.Messsages;
using ValmeTec.Models;
using ValmeTec.Types;
using Squirrel;

namespace ValmeTec.ViewModel
{
    /// <summary>
    /// Acts as the main window's binding source and as its drag-drop handler; almost all state
    /// lives in the injected controller, and this class mostly forwards calls and raises change
    /// notifications for computed properties.
    /// </summary>
    public class MainViewModel : ViewModelBase, IDragDropHandler
    {
        /// <summary>
        /// Owns playback, licensing and updates; it is null only in the design-time constructor,
        /// where nothing that touches it is usable.
        /// </summary>
        private readonly MainController _mainController;
        /// <summary>
        /// These three collections are the controller's own instances, so the controller's edits
        /// appear in the UI without copying.
        /// </summary>
        private readonly ObservableCollection<PlaybackDeviceViewModel> _playbackDevices;
        private readonly ObservableCollection<MediaItemViewModel> _playlistItems;

        private readonly RelayCommand _buyLicenseCommand;
        private readonly RelayCommand _openFilesCommand;
        private readonly RelayCommand _pauseCommand;
        private readonly RelayCommand _playCommand;
        private readonly RelayCommand _skipBackCommand;
        private readonly RelayCommand _skipNextCommand;

        private readonly RelayCommand _stopCommand;

        private bool _isDevicesListShowing;
        private bool _isPlaylistShowing;
        private bool _isLoopPlaylistEnabled;
        private bool _isBuyScreenShowing;
        private bool _isSoftwareUpdateInterfaceShowing;
        private bool _isConnectingSpinnerVisible;
        private bool _isConnectedToDevice;
        private List<ReleaseEntry> _availableUpdates;
        private ObservableCollection<SoftwareUpdateViewModel> _pendingSoftwareUpdates;
        private bool _isSoftwareUpdateDownloading;
        private bool _isSoftwareUpdateAvailable;
        private bool _isSoftwareUpdateDownloaded;
        private bool _isSoftwareUpdateApplying;
        private bool _isSoftwareUpdateNotYetApplied;
        /// <summary>
        /// Holds the controller's check date as seen at construction; IsFirstRun measures elapsed
        /// time against it.
        /// </summary>
        private DateTime _firstRunDate;

        private readonly RelayCommand _showSoftwareUpdateInterfaceCommand;
        private readonly RelayCommand _hideSoftwareUpdateInterfaceCommand;
        private readonly RelayCommand _restartAppCommand;
        private readonly RelayCommand _applySoftwareUpdateCommand;

        private bool _isAudioTrackSelectionUIShowing;
        private bool _isSubtitleTrackSelectionUIShowing;
        private HashSet<VideoStreamingProblem> _streamingProblems;
        private readonly ObservableCollection<TrackViewModel> _availableAudioTracks;
        private readonly ObservableCollection<TrackViewModel> _availableSubtitleTracks;
        private readonly RelayCommand<MediaItemViewModel> _startMediaItemCommand;
        private readonly RelayCommand<MediaItemViewModel> _removeMediaItemCommand;
        private readonly RelayCommand<TrackViewModel> _selectAudioTrackCommand;
        private readonly RelayCommand<TrackViewModel> _selectSubtitleTrackCommand;
        private readonly Timer _hideInfoMessageTimer;
        private readonly Timer _hideWarningMessageTimer;
        private readonly Timer _checkAutoPauseTimer;
        /// <summary>
        /// Slider position as a percentage from 0 to 100, written by position updates and read back
        /// by NotifySeekFinished to compute the target time.
        /// </summary>
        private double _seekPercentage;
        /// <summary>
        /// Written only as a side effect of reading PlayTimeText, then used by
        /// PlayTimeRemainingText and NotifySeekStarting, so its value depends on when the view last
        /// read the play time.
        /// </summary>
        private TimeSpan _seekPosition;
        /// <summary>
        /// Stamped at seek start; IsBusySeeking reports true for one second afterwards.
        /// </summary>
        private DateTime _lastSeekOperation;
        /// <summary>
        /// Volume saved when muting, in the same 0 to 100 scale as CurrentDeviceVolume; null means
        /// nothing was saved.
        /// </summary>
        private double? _rememberedVolume;
        private bool _isMuted;
        private MediaItem _currentItem;
        private string _currentMediaItemDescription;
        private string _currentThumbnailFile;
        private bool _isCurrentThumbnailPending = true;
        private string _infoMessageText;
        private InfoWarningVisibility _infoMessageVisibility;
        private double _currentDeviceVolume;
        private bool _isLicensed;
        private string _licensedTo;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first auto-pause check always sees a gap far longer
        /// than five seconds.
        /// </summary>
        private DateTime _lastPlayAttempt;
        private Timer _askFeedbackTimer;
        private bool _inWaitingForUserFeedbackState;

        public event Action OnOpenFileUserInterfaceRequested;

        public event Action OnBuyLicenseUserInterfaceRequested;

        public event Action OnPlaybackStarting;

        public event Action OnPlaybackStopped;

        /// <summary>
        /// Mirrors the id last requested through SelectedDevice or SelectDevice, even when no
        /// device in the list matched it.
        /// </summary>
        private Guid _selectedDeviceId;

        /// <summary>
        /// Each collection gets one empty entry so the designer has a row to draw; commands and
        /// timers stay unset.
        /// </summary>
        public MainViewModel()
        {
            // Creates a view-model with no controller; only useful from within WPF design view
            _playbackDevices = new ObservableCollection<PlaybackDeviceViewModel>();
            _playbackDevices.Add(new PlaybackDeviceViewModel(PlaybackDevice.CreatePlaceholder()));

            _playlistItems = new ObservableCollection<MediaItemViewModel>();
            _playlistItems.Add(new MediaItemViewModel());

            _pendingSoftwareUpdates = new ObservableCollection<SoftwareUpdateViewModel>();
            _pendingSoftwareUpdates.Add(new SoftwareUpdateViewModel());

            _streamingProblems = new HashSet<VideoStreamingProblem>();

            _availableAudioTracks = new ObservableCollection<TrackViewModel>();
            _availableAudioTracks.Add(new TrackViewModel());

            _availableSubtitleTracks = new ObservableCollection<TrackViewModel>();
            _availableSubtitleTracks.Add(new TrackViewModel());
        }

        private void InformationalMessageReceived(UserInformationMessage message)
        {
            // Messenger callbacks can arrive on any thread, so the message is posted to the
            // dispatcher instead of touching bound properties directly.
            DispatcherHelper.CheckBeginInvokeOnUI(
                () => ShowInfoMessage(message.Message, false));
        }

        private void ConnectionSuccessMessageReceived(ConnectionSuccessMessage message)
        {
            // The update is posted to the UI thread twice over; the inner call runs at once when
            // the outer one is already on the UI thread, so the message text and both flags change
            // together.
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(
                        () =>
                        {
                            ShowInfoMessage("Successfully connected to " + message.PlaybackDevice.Name, false);

                            IsConnectedToDevice = true;
                            IsConnectingSpinnerVisible = false;
                        });
                });
        }

        private void ConnectionFailedMessageReceived(ConnectionFailedMessage message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    // A failure goes out as a warning, so it uses the warning hide timer and the
                    // warning visibility state.
                    ShowInfoMessage(message.Message, true);

                    IsConnectedToDevice = false;
                    IsConnectingSpinnerVisible = false;
                });
        }

        private void ConnectionInProgressMessageReceived(ConnectionInProgressMessage message)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    // Shows the spinner and clears the connected flag until a success or failure
                    // message settles the state.
                    IsConnectingSpinnerVisible = true;
                    IsConnectedToDevice = false;
                });
        }

        public bool IsConnectingSpinnerVisible
        {
            get { return _isConnectingSpinnerVisible; }
            set { Set(nameof(IsConnectingSpinnerVisible), ref _isConnectingSpinnerVisible, value); }
        }

        public bool IsConnectedToDevice
        {
            get { return _isConnectedToDevice; }
            set { Set(nameof(IsConnectedToDevice), ref _isConnectedToDevice, value); }
        }

        /// <summary>
        /// Raised every second by the auto-pause timer on a thread-pool thread; the check and the
        /// pause both run on the UI thread so that they read and change player state there.
        /// </summary>
        private void TimePassedNotice(object sender, ElapsedEventArgs e)
        {
            Action action = () =>
            {
                if (IsAutoPauseDesired())
                    PauseTimed();
            };

            DispatcherHelper.CheckBeginInvokeOnUI(action);
        }

        /// <summary>
        /// Reports true only when the selected device allows closing and at least five seconds
        /// passed since the previous check. Every call restamps _lastPlayAttempt, so with the
        /// one-second timer the gap is about one second; only the first check after construction,
        /// or a check delayed by five seconds or more, passes the time test.
        /// </summary>
        private bool IsAutoPauseDesired()
        {
            var isClosingAvailable = SelectedDevice.IsClosingAvailable;
            var isCorrectTime = DateTime.Now - _lastPlayAttempt >= TimeSpan.FromSeconds(5);
            _lastPlayAttempt = DateTime.Now;

            var isDesired = isClosingAvailable && isCorrectTime;
            Debug.WriteLine($"Checking timed auto-pause with result @ {DateTime.Now}: {isDesired}");

            return isDesired;
        }

        /// <summary>
        /// Goes through the play/pause toggle, which sends pause when the player reports it is
        /// playing and play otherwise.
        /// </summary>
        private void PauseTimed()
        {
            TogglePlayPaused();

            Debug.WriteLine($"Automatically paused @ {DateTime.Now}");
        }

        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        public MainViewModel(MainController mainController)
        {
            Debug.WriteLine($"{nameof(MainViewModel)}.constructor() called.");

            _mainController = mainController;
            _playbackDevices = _mainController.PlaybackDevices;
            _playlistItems = _mainController.PlaylistItems;
            _streamingProblems = _mainController.StreamingProblems;
            _availableAudioTracks = _mainController.AvailableAudioStreams;
            _availableSubtitleTracks = _mainController.AvailableSubtitleStreams;
            _pendingSoftwareUpdates = new ObservableCollection<SoftwareUpdateViewModel>();

            // Opening files needs a device that supports a video source and can play; the view
            // subscribes to the event to show its own file dialog.
            _openFilesCommand = new RelayCommand(
                () => OnOpenFileUserInterfaceRequested?.Invoke(),
                CanPlayOnDevice);

            // Async lambdas passed to RelayCommand run as fire-and-forget, so an exception from
            // the player call does not come back to Execute.
            _playCommand = new RelayCommand(
                async () => await _mainController.Player.PlayStopIfAlreadyPlayingAsync(this, EventArgs.Empty),
                CanUserUseTransportControls);

            // Pause has no CanExecute predicate, so it is always enabled; this lets
            // TogglePlayPaused pause whatever the transport predicates say.
            _pauseCommand = new RelayCommand(
                async () => await _mainController.Player.PauseIfAlreadyPlayingAsync(this, EventArgs.Empty));

            _stopCommand = new RelayCommand(
                async () => await _mainController.Player.StopPlayingAsync(this, EventArgs.Empty),
                CanUserUseTransportControls);

            _skipNextCommand = new RelayCommand(
                async () => await _mainController.Player.SkipToNextMediaItemAsync(this, EventArgs.Empty),
                CanSkipNext);

            _skipBackCommand = new RelayCommand(
                async () => await _mainController.Player.SkipToPreviousMediaItemAsync(this, EventArgs.Empty),
                CanSkipBackward);

            // Raises the request event first and then sets the flag that, together with being
            // unlicensed, controls ShouldShowUnlicensedScreen.
            _buyLicenseCommand = new RelayCommand(
                () =>
                {
                    OnBuyLicenseUserInterfaceRequested?.Invoke();
                    IsBuyScreenShowing = true;
                });

            // These write the backing field through Set because IsSoftwareUpdateInterfaceShowing
            // has no setter of its own.
            _showSoftwareUpdateInterfaceCommand = new RelayCommand(
                () => Set(nameof(IsSoftwareUpdateInterfaceShowing), ref _isSoftwareUpdateInterfaceShowing, true));

            _hideSoftwareUpdateInterfaceCommand = new RelayCommand(
                () => Set(nameof(IsSoftwareUpdateInterfaceShowing), ref _isSoftwareUpdateInterfaceShowing, false));

            // Restart is offered only once an update is downloaded or being applied.
            _restartAppCommand = new RelayCommand(
                () => _mainController.RestartForIssueReport(),
                () => IsSoftwareUpdateDownloaded || IsSoftwareUpdateApplying);

            _applySoftwareUpdateCommand = new RelayCommand(
                async () => await _mainController.SoftwareUpdateManager.ApplyUpdatesAsync(),
                () => IsSoftwareUpdateDownloaded);

            // Playback is handed to StartPlayingMediaItem on the currently selected device; a null
            // parameter disables the command.
            _startMediaItemCommand = new RelayCommand<MediaItemViewModel>(
                item => StartPlayingMediaItem(item.MediaItem, _mainController.SelectedDevice.PlaybackDevice),
                m => CanPlayOnDevice() && m != null);

            _removeMediaItemCommand = new RelayCommand<MediaItemViewModel>(
                item =>
                    {
                        // Runs off the UI thread. The item leaves the playlist first and is then
                        // checked against the device, so if the device is playing it, playback
                        // stops after removal rather than before.
                        Task.Run(
                            () =>
                                {
                                    var mediaItem = item.MediaItem;
                                    var device = _mainController.SelectedDevice.PlaybackDevice;

                                    _mainController.RemoveMediaItemFromPlaylist(mediaItem.Identifier);
                                    var isCurrentlyPlaying = device.IsMediaPlaying(mediaItem);

                                    if (isCurrentlyPlaying)
                                        device.StopPlaying();
                                });
                    },
                m => true);

            // CanExecute ignores its parameter and only checks that some audio track is already
            // marked selected; the same holds for subtitles below.
            _selectAudioTrackCommand = new RelayCommand<TrackViewModel>(
                SelectAudioTrack,
                t => _availableAudioTracks.Any(IsTrackSelected));

            _selectSubtitleTrackCommand = new RelayCommand<TrackViewModel>(
                SelectSubtitleTrack,
                t => _availableSubtitleTracks.Any(IsTrackSelected));

            // Registration ties each message type to one handler for the life of this instance;
            // nothing here unregisters them.
            MessengerInstance.Register<UserInformationMessage>(this, InformationalMessageReceived);
            MessengerInstance.Register<ConnectionSuccessMessage>(this, ConnectionSuccessMessageReceived);
            MessengerInstance.Register<ConnectionFailedMessage>(this, ConnectionFailedMessageReceived);
            MessengerInstance.Register<ConnectionInProgressMessage>(this, ConnectionInProgressMessageReceived);
            MessengerInstance.Register<PlaybackPositionUpdatedMessage>(this, PlaybackPositionUpdated);
            MessengerInstance.Register<SkippingMessage>(this, SkippingToNextPrevious);
            MessengerInstance.Register<PlaybackDeviceVolumeChangedMessage>(this, PlaybackDeviceVolumeChanged);
            MessengerInstance.Register<VideoStreamingProblemStateChangedMessage>(this, OnStreamingProblemStateChanged);

            _seekPercentage = 0.0;
            // Copied once from the controller; afterwards the property setter keeps both copies in
            // step.
            _isLoopPlaylistEnabled = _mainController.IsLoopPlaylistEnabled;
            _isMuted = false;
            _rememberedVolume = null;
            _currentItem = null;
            _currentMediaItemDescription = null;
            _firstRunDate = _mainController.CurrentApplicationCheckDate;
            _lastPlayAttempt = DateTime.MinValue;

            // Info and warning timers are one-shot (AutoReset false) and each restarts on every
            // new message, so a message stays visible for five seconds after the latest one.
            _hideInfoMessageTimer = new Timer(TimeSpan.FromSeconds(5).TotalMilliseconds);
            _hideInfoMessageTimer.Elapsed +=
                (sender, args) => DispatcherHelper.CheckBeginInvokeOnUI(HideAllInfoNotificationPopups);
            _hideInfoMessageTimer.AutoReset = false;

            _hideWarningMessageTimer = new Timer(TimeSpan.FromSeconds(5).TotalMilliseconds);
            _hideWarningMessageTimer.Elapsed +=
                (sender, args) => DispatcherHelper.CheckBeginInvokeOnUI(HideAllInfoNotificationPopups);
            _hideWarningMessageTimer.AutoReset = false;

            // Repeating one-second timer started right away, so auto-pause checks begin as soon as
            // the view-model exists.
            _checkAutoPauseTimer = new Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
            _checkAutoPauseTimer.Elapsed += TimePassedNotice;
            _checkAutoPauseTimer.AutoReset = true;
            _checkAutoPauseTimer.Start();

            // Collection changes are raised as changes of the property itself so bindings that
            // watch the property, not the collection, refresh too.
            _pendingSoftwareUpdates.CollectionChanged +=
                (sender, args) => RaisePropertyChanged(nameof(PendingSoftwareUpdates));

            // The selection-UI flags depend on the track count, so they are re-raised with every
            // change to the collection.
            _availableAudioTracks.CollectionChanged +=
                (sender, args) =>
                    {
                        RaisePropertyChanged(nameof(AvailableAudioTracks));
                        RaisePropertyChanged(nameof(ShouldShowAudioTrackSelectionUI));
                    };

            _availableSubtitleTracks.CollectionChanged +=
                (sender, args) =>
                    {
                        RaisePropertyChanged(nameof(AvailableSubtitleTracks));
                        RaisePropertyChanged(nameof(ShouldShowSubtitleTrackSelectionUI));
                    };
        }

        public ObservableCollection<TrackViewModel> AvailableAudioTracks => _availableAudioTracks;

        public ObservableCollection<TrackViewModel> AvailableSubtitleTracks => _availableSubtitleTracks;

        /// <summary>
        /// The selector is shown only while playing and when there are at least two tracks; a count
        /// of one leaves nothing to choose.
        /// </summary>
        public bool ShouldShowSubtitleTrackSelectionUI => IsPlaying && AvailableSubtitleTracks.Count > 1;

        public bool ShouldShowAudioTrackSelectionUI => IsPlaying && AvailableAudioTracks.Count > 1;

        private bool IsTrackSelected(TrackViewModel track) => track.TrackModel.IsSelected;

        /// <summary>
        /// The controller call is not awaited, so the command returns before the track change
        /// finishes.
        /// </summary>
        private void SelectSubtitleTrack(TrackViewModel track)
        {
            var trackModel = track.TrackModel;
            _mainController.Player.SelectSubtilteTrackAsync(trackModel);
        }

        public bool IsSubtitlesEnabled
        {
            get
            {
                // Cast with unchecked to an int; the getter treats this id as "no subtitle
                // selected" and any other id as subtitles on.
                var idOf0XFFFFFFFF = unchecked((int)0xFFFFFFFF);

                var idEnabled = _mainController.SelectedDevice.PlaybackDevice.ErrorFreePlaybackContext.SubtitleInformation.SelectedTrackId;
                return idEnabled != idOf0XFFFFFFFF;
            }
            set
            {
                var idOf0XFFFFFFFF = unchecked((int)0xFFFFFFFF);

                // Turning subtitles on picks the second subtitle entry of the first playlist item,
                // skipping the first; that list needs at least two entries or First throws
                // InvalidOperationException. Turning them off sends the sentinel id in a new
                // subtitle track model.
                var newId = value ? _mainController.PlaylistItems[0].MediaItem.TrackInformation.Subtitles.Skip(1).First().Id : idOf0XFFFFFFFF;
                _mainController.Player.SelectSubtilteTrackAsync(new TrackModel(TrackType.Subtitle, newId, null, false, false));
            }
        }

        private void SelectAudioTrack(TrackViewModel track)
        {
            var trackModel = track.TrackModel;
            _mainController.Player.SelectAudioTrackAsync(trackModel);
        }

        public bool IsFirstRun
        {
            get
            {
                // Months are taken as 30-day blocks: after 150 days the value is 5.0 and counts as
                // first run, after 181 days it is about 6.03 and does not.
                var monthsSinceFirstRun = (_mainController.CurrentApplicationCheckDate - _firstRunDate).TotalDays / 30;
                var isFirstRun = monthsSinceFirstRun <= 6;

                return isFirstRun;
            }
        }

        public bool IsSoftwareUpdateDownloading => _isSoftwareUpdateDownloading;

        public bool IsSoftwareUpdateAvailable => _isSoftwareUpdateAvailable;

        public bool IsSoftwareUpdateDownloaded => _isSoftwareUpdateDownloaded;

        public bool IsSoftwareUpdateApplying => _isSoftwareUpdateApplying;

        public bool IsSoftwareUpdateNotYetApplied => _isSoftwareUpdateNotYetApplied;

        /// <summary>
        /// Shows the newest version the controller knows of, prefixed with "v".
        /// </summary>
        public string VersionText => "v" + _mainController.NewestVersion.ToString();

        /// <summary>
        /// Info and warnings share one text and one visibility field, so a new message replaces
        /// whatever is on screen.
        /// </summary>
        private void ShowInfoMessage(string text, bool isWarning)
        {
            _infoMessageText = text;
            _infoMessageVisibility = isWarning ? InfoWarningVisibility.Warning : InfoWarningVisibility.Info;

            RaisePropertyChanged(nameof(InfoMessageText));
            RaisePropertyChanged(nameof(InfoMessageVisible));

            // Stop before Start restarts the five-second countdown, so repeated messages do not
            // hide early; both timers end by collapsing the popup.
            var hideTimer = isWarning ? _hideWarningMessageTimer : _hideInfoMessageTimer;
            hideTimer.Stop();
            hideTimer.Start();
        }

        public string InfoMessageText => _infoMessageText;

        public InfoWarningVisibility InfoMessageVisible => _infoMessageVisibility;

        public RelayCommand PlayCommand => _playCommand;

        public RelayCommand StopCommand => _stopCommand;

        public RelayCommand PauseCommand => _pauseCommand;

        public RelayCommand SkipNextCommand => _skipNextCommand;

        /// <summary>
        /// A count above one is needed to skip; the playlist checks elsewhere treat a count of one
        /// as empty.
        /// </summary>
        private bool CanSkipNext() => CanUserUseTransportControls() && _mainController.PlaylistItems.Count > 1;

        public RelayCommand SkipBackCommand => _skipBackCommand;

        private bool CanSkipBackward() => CanUserUseTransportControls() && _mainController.PlaylistItems.Count > 1;

        public RelayCommand BuyLicenseCommand => _buyLicenseCommand;

        /// <summary>
        /// Only the flag is stored; LicensedTo and the other dependent properties are re-raised so
        /// bindings read the current values.
        /// </summary>
        internal void ApplyLicenseState(bool isLicensed)
        {
            _isLicensed = isLicensed;

            RaisePropertyChanged(nameof(IsLicensed));
            RaisePropertyChanged(nameof(LicensedTo));
            RaisePropertyChanged(nameof(ShouldShowInvalidLicenseWarning));
            RaisePropertyChanged(nameof(ShouldShowUnlicensedOptions));
            RaisePropertyChanged(nameof(ShouldShowUnlicensedScreen));
        }

        public RelayCommand ShowSoftwareUpdateInterfaceCommand => _showSoftwareUpdateInterfaceCommand;

        public RelayCommand HideSoftwareUpdateInterfaceCommand => _hideSoftwareUpdateInterfaceCommand;

        public RelayCommand RestartAppCommand => _restartAppCommand;

        public RelayCommand ApplySoftwareUpdateCommand => _applySoftwareUpdateCommand;

        public RelayCommand OpenFileCommand => _openFilesCommand;

        /// <summary>
        /// Runs on a thread-pool thread, and the item is played only when the device says it is
        /// usable at that moment; otherwise the request is dropped quietly.
        /// </summary>
        private void StartPlayingMediaItem(MediaItem media, PlaybackDevice device)
        {
            Task.Run(
                () =>
                    {
                        if (device.IsUsableForPlayback)
                            _mainController.PlayMediaItem(media.Identifier, true);
                    });
        }

        public string CurrentMediaItemDescription => _currentMediaItemDescription;

        public string CurrentThumbnailFile => _currentThumbnailFile;

        public bool IsCurrentThumbnailPending => _isCurrentThumbnailPending;

        /// <summary>
        /// Turns a drag from removeIndex to insertIndex into a controller move. Unless either end
        /// is index 0, the target is shifted by one: moving 2 to 4 calls MoveMediaItem(2, 5), while
        /// moving 0 to 3 calls MoveMediaItem(0, 3) and moving 3 to 0 calls MoveMediaItem(3, 0).
        /// </summary>
        public void HandleMoveIndex(int removeIndex, int insertIndex)
        {
            // Dropping an item onto its own position does nothing.
            if (removeIndex == insertIndex)
            {
                Debug.WriteLine("Not moving - same index as to be moved to.");
                return;
            }

            var removingCurrent = removeIndex == 0;
            var insertingFirstPosition = insertIndex == 0;
            var indexAdjust = removingCurrent || insertingFirstPosition ? 0 : 1;
            _mainController.MoveMediaItem(removeIndex, insertIndex + indexAdjust);
        }

        public HashSet<VideoStreamingProblem> StreamingProblems => _streamingProblems;

        /// <summary>
        /// The controller owns the problem set; this handler only forwards whether the problem is
        /// currently seen.
        /// </summary>
        private void OnStreamingProblemStateChanged(VideoStreamingProblemStateChangedMessage obj)
        {
            _mainController.HandleStreamingProblemStateChange(obj.VideoStreamingProblem, obj.IsCurrentlySeen);
        }

        /// <summary>
        /// Called by both hide timers, so whichever fires collapses the popup whether it showed an
        /// info or a warning.
        /// </summary>
        private void HideAllInfoNotificationPopups()
        {
            _infoMessageVisibility = InfoWarningVisibility.Collapsed;
            RaisePropertyChanged(nameof(InfoMessageVisible));
        }

        public Guid SelectedDeviceId => _selectedDeviceId;

        public PlaybackDevice SelectedDevice
        {
            get { return _mainController.SelectedDevice.PlaybackDevice; }
            // Matches by DeviceId against the listed devices; with no match the controller's
            // device stays as it was, yet the stored id and its notification still update. A null
            // value throws on reading DeviceId.
            set
            {
                var desiredDeviceId = value.DeviceId;
                var matchingDevice = _playbackDevices.FirstOrDefault(d => d.PlaybackDevice.DeviceId == desiredDeviceId);

                if (matchingDevice != null)
                    _mainController.SelectedDevice = matchingDevice;

                _selectedDeviceId = desiredDeviceId;
                RaisePropertyChanged(nameof(SelectedDeviceId));
            }
        }

        public string SelectedDeviceName => SelectedDevice.Name;

        /// <summary>
        /// Debug.Assert checks only in debug builds; in release an unknown id passes null to the
        /// controller.
        /// </summary>
        public void SelectDevice(Guid deviceId)
        {
            var device = _playbackDevices.FirstOrDefault(d => d.PlaybackDevice.DeviceId == deviceId);

            Debug.Assert(device != null, "The device cannot be null here.");
            _mainController.SelectedDevice = device;

            _selectedDeviceId = deviceId;
            RaisePropertyChanged(nameof(SelectedDeviceId));
        }

        #region layout related properties

        /// <summary>
        /// Workaround to hide all sliders in UI.
        /// </summary>
        public void HideAllPopupSliders()
        {
            // Closes the device list, playlist and update panels; the update flag is written
            // through Set because its property is read-only.
            IsDevicesListShowing = false;
            IsPlaylistShowing = false;
            Set(nameof(IsSoftwareUpdateInterfaceShowing), ref _isSoftwareUpdateInterfaceShowing, false);
        }

        /// <summary>
        /// Lists the computed properties that depend on this flag; IsWelcomeScreenVisible appears
        /// twice in the list.
        /// </summary>
        [DependentProperties(new[] { nameof(IsWelcomeScreenVisible), "IsDevicesHintVisible", nameof(IsWelcomeScreenVisible), nameof(IsDropFilesHintVisible) })]
        public bool IsDevicesListShowing
        {
            get { return _isDevicesListShowing; }
            set { Set(nameof(IsDevicesListShowing), ref _isDevicesListShowing, value); }
        }

        [DependentProperties(new[] { nameof(IsWelcomeScreenVisible), "IsPlaylistHintVisible", nameof(IsWelcomeScreenVisible), nameof(IsDropFilesHintVisible) })]
        public bool IsPlaylistShowing
        {
            get { return _isPlaylistShowing; }
            set { Set(nameof(IsPlaylistShowing), ref _isPlaylistShowing, value); }
        }

        public bool IsAudioTrackSelectionUIShowing
        {
            get { return _isAudioTrackSelectionUIShowing; }
            set { Set(nameof(IsAudioTrackSelectionUIShowing), ref _isAudioTrackSelectionUIShowing, value); }
        }

        public bool IsSubtitleTrackSelectionUIShowing
        {
            get { return _isSubtitleTrackSelectionUIShowing; }
            set { Set(nameof(IsSubtitleTrackSelectionUIShowing), ref _isSubtitleTrackSelectionUIShowing, value); }
        }

        public bool IsBuyScreenShowing
        {
            get { return _isBuyScreenShowing; }
            set { Set(nameof(IsBuyScreenShowing), ref _isBuyScreenShowing, value); }
        }

        public bool IsLicensed => _isLicensed;

        public string LicensedTo => _licensedTo;

        /// <summary>
        /// Visible while the playlist holds at most one entry, the same count IsPlaylistEmpty uses.
        /// </summary>
        public bool IsWelcomeScreenVisible => PlaylistItems.Count <= 1;

        public bool IsDropFilesHintVisible => IsWelcomeScreenVisible && !IsDevicesListShowing;

        public bool IsWelcomeHintRequired => !IsDevicesListShowing && !IsPlaylistShowing;

        public bool IsVideoPlayingOnExternalDisplay => IsPlayingOrPaused;

        #endregion

        #region device control properties

        /// <summary>
        /// Muting saves the current volume and sets 0; unmuting restores the saved value, or 50 if
        /// none was saved, and then clears it.
        /// </summary>
        public void ToggleMute()
        {
            if (_isMuted)
            {
                var volumeToRestore = _rememberedVolume ?? 50.0;
                _isMuted = false;
                _rememberedVolume = null;

                CurrentDeviceVolume = volumeToRestore;
            }
            else
            {
                _isMuted = true;
                _rememberedVolume = CurrentDeviceVolume;

                CurrentDeviceVolume = 0.0;
            }
        }

        /// <summary>
        /// Takes a 0 to 100 value, scales it to 0..1 and clamps it, sends it to the selected
        /// device, and stores it back as a percentage: 150 becomes 1.0 on the device and 100 here,
        /// and -20 becomes 0.
        /// </summary>
        public double CurrentDeviceVolume
        {
            get { return _currentDeviceVolume; }
            set
            {
                var normalizedValue = MathHelpers.ClampToDoubleBetween(value/100, 0.0, 1.0);
                SelectedDevice.VolumeLevel = normalizedValue;

                Debug.WriteLine("Device volume normalized value: " + normalizedValue);

                // update the right property manually, but don't notify consumers
                // allowing each consumer of this property to be independent.
                _currentDeviceVolume = normalizedValue*100;
            }
        }

        public bool CurrentDeviceSupportsVolumeSetting => SelectedDevice.IsVolumeSettingSupported;

        /// <summary>
        /// Only changes reported for the selected device are applied, compared by reference; a null
        /// device level is read as 0.
        /// </summary>
        private void PlaybackDeviceVolumeChanged(PlaybackDeviceVolumeChangedMessage msg)
        {
            if (msg.Device == SelectedDevice)
            {
                var volume = msg.Device.VolumeLevel.GetValueOrDefault()*100;
                // Going through the setter writes the same level back to the device and refreshes
                // the stored percentage.
                this.CurrentDeviceVolume = volume;

                Debug.WriteLine("Current volume level: " + volume);
            }
        }

        #endregion

        #region media playback control properties

        /// <summary>
        /// True while playing or while the player reports paused.
        /// </summary>
        public bool IsPlayingOrPaused => IsPlaying || _mainController.Player.IsPaused;

        public bool IsPlaying => _mainController.Player.IsPlaying;

        public bool ShouldMaintainAspectRatio => true;

        public bool IsPlaylistEmpty => PlaylistItems.Count <= 1;

        /// <summary>
        /// The warning appears only after the six-month first-run window has passed without a
        /// license.
        /// </summary>
        public bool ShouldShowInvalidLicenseWarning => !IsLicensed && !IsFirstRun;

        public void ShowPurchaseInstructions()
        {
            _buyLicenseCommand.Execute(this);
        }

        /// <summary>
        /// The trial change happens in the controller; the two license-dependent flags are
        /// re-raised so the view reads them again.
        /// </summary>
        public void ExtendTrialPeriod()
        {
            _mainController.ExtendTrialPeriod();

            RaisePropertyChanged(nameof(ShouldShowInvalidLicenseWarning));
            RaisePropertyChanged(nameof(ShouldShowUnlicensedScreen));
        }

        public bool ShouldShowUnlicensedOptions => !IsLicensed;

        public bool ShouldShowUnlicensedScreen => !IsLicensed && IsBuyScreenShowing;

        public ObservableCollection<PlaybackDeviceViewModel> PlaybackDevices => _playbackDevices;

        public ObservableCollection<MediaItemViewModel> PlaylistItems => _playlistItems;

        public bool IsLoopPlaylistEnabled
        {
            get { return _isLoopPlaylistEnabled; }
            // Both the local copy and the controller are updated; no change notification is
            // raised.
            set
            {
                _isLoopPlaylistEnabled = value;
                _mainController.IsLoopPlaylistEnabled = value;
            }
        }

        /// <summary>
        /// Reports through startedPlaying whether the controller began playback when the file was
        /// added.
        /// </summary>
        public void AddFileToPlayList(string filename, out bool startedPlaying)
        {
            _mainController.AddMediaItemToPlaylist(filename, out startedPlaying);
        }

        #endregion

        #region media playlist position and info status properties

        /// <summary>
        /// Tells the controller that the remote medium has focus.
        /// </summary>
        public void NotifyShown()
        {
            _mainController.SetFocusMedium(PlaybackMedium.Remote);
        }

        public double SeekPercentage
        {
            get { return _seekPercentage; }
            set { Set(nameof(SeekPercentage), ref _seekPercentage, value); }
        }

        /// <summary>
        /// True within one second of the last NotifySeekStarting call.
        /// </summary>
        public bool IsBusySeeking => DateTime.Now - _lastSeekOperation < TimeSpan.FromSeconds(1);

        /// <summary>
        /// Skips an update when the playlist count is exactly two, when the position or duration is
        /// missing, or when the position is within 0.1 s of the end. The ref arguments are only
        /// read here.
        /// </summary>
        private bool CanProcessPlaybackPosition(ref double? playPositionSeconds, ref TimeSpan? duration)
        {
            var hasNoDuration = duration == null;
            var closingPositionAccuracy = !hasNoDuration && playPositionSeconds >= duration.Value.TotalSeconds - 0.1;
            var hasNoPosition = playPositionSeconds == null;
            var singleMedia = _mainController.PlaylistItems.Count == 2;

            return !(singleMedia || hasNoPosition || hasNoDuration || closingPositionAccuracy);
        }

        private void PlaybackPositionUpdated(PlaybackPositionUpdatedMessage obj)
        {
            Debug.WriteLine($"Updating position for {obj.MediaItem.Title}.");

            var playPositionSeconds = obj.MediaItem.PlayPositionSeconds;
            var duration = obj.MediaItem.Duration;
            if (!CanProcessPlaybackPosition(ref playPositionSeconds, ref duration))
                return;

            // When the slider sits at 99.99 percent or more, the position is forced to the full
            // duration, plus 0.5 s if the reported position was below 0.5 s, so the percentage
            // clamps to 100 instead of jumping back.
            var verySmallOffset = playPositionSeconds < 0.5 ? 0.5 : 0.0;
            if (_seekPercentage >= 99.99)
                playPositionSeconds = duration.Value.TotalSeconds + verySmallOffset;

            // Example: at 50 s of a 200 s item the slider gets 25; anything outside 0..100 is
            // clamped.
            var newPositionPercent = (playPositionSeconds.Value/duration.Value.TotalSeconds*100).Clamp(0.0, 100.0);
            Debug.WriteLine($"Calculated position percentage: {newPositionPercent}");

            // The percentage is computed off the UI thread but stored and announced on it;
            // PlayTimeText is raised before PlayTimeRemainingText so the shared seek position is
            // refreshed first if the view reads them in that order.
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                    {
                        _seekPercentage = newPositionPercent;

                        RaisePropertyChanged(nameof(SeekPercentage));
                        RaisePropertyChanged(nameof(PlayTimeText));
                        RaisePropertyChanged(nameof(PlayTimeRemainingText));
                    });
        }

        public string PlayTimeText
        {
            get
            {
                // Reading this property also updates _seekPosition, and a missing position counts
                // as zero.
                var playPositionSeconds = _mainController.Player.CurrentPlaybackItem.PlayPositionSeconds;

                _seekPosition = playPositionSeconds == null
                                    ? TimeSpan.Zero
                                    : TimeSpan.FromSeconds(playPositionSeconds.Value);

                var playtime = _seekPosition.HumanReadableLength();

                return playtime;
            }
        }

        public string PlayTimeRemainingText
        {
            get
            {
                // Uses the seek position stored by the last PlayTimeText read rather than reading
                // the player position again.
                var durationRemaining = (_mainController.Player.CurrentPlaybackItem.Duration - _seekPosition).HumanReadableLength();
                return durationRemaining;
            }
        }

        /// <summary>
        /// A skip changes the current item and can change whether skipping is still possible, so
        /// both skip commands re-check CanExecute.
        /// </summary>
        private void SkippingToNextPrevious(SkippingMessage message)
        {
            RaisePropertyChanged(nameof(CurrentMediaItemDescription));

            _skipNextCommand.RaiseCanExecuteChanged();
            _skipBackCommand.RaiseCanExecuteChanged();
        }

        public void NotifySeekStarting()
        {
            // The seek start is reported at three seconds before the last shown play time;
            // IsBusySeeking turns true for one second from here.
            Debug.WriteLine("Seeking beginning");

            _lastSeekOperation = DateTime.Now;
            _mainController.Player.SeekPlaybackStart((_seekPosition - TimeSpan.FromSeconds(3)).TotalSeconds);
        }

        public void NotifySeekFinished()
        {
            // set the current seek position to that of the slider.
            Debug.WriteLine("Seeking ending");

            // The slider percentage is mapped onto the current item's duration; at 25 percent of a
            // 200 s item the player is told 50 s.
            var newPosition = _seekPercentage.PercentageToTimeSpan(_mainController.Player.CurrentPlaybackItem.Duration);
            _mainController.Player.SeekPlaybackEnd(newPosition.TotalSeconds);
        }

        #endregion

        #region media item control commands

        public RelayCommand<MediaItemViewModel> StartMediaItemCommand => _startMediaItemCommand;

        public RelayCommand<MediaItemViewModel> RemoveMediaItemCommand => _removeMediaItemCommand;

        #endregion

        #region layout related commands

        /// <summary>
        /// The full interface is hidden while the player is playing and shown when it is paused or
        /// stopped.
        /// </summary>
        public bool ShouldShowUserInterface => !_mainController.Player.IsPlaying;

        #endregion

        #region device control commands

        /// <summary>
        /// Needs a selected device that supports a video source and reports itself usable; each
        /// check runs only if the previous one passed.
        /// </summary>
        private bool CanPlayOnDevice()
        {
            var hasCurrentDevice = SelectedDevice != null;
            var fromVideoSource = hasCurrentDevice && SelectedDevice.IsVideoSourceSupported;
            var useableForPlayback = fromVideoSource && SelectedDevice.IsUsableForPlayback;

            return useableForPlayback;
        }

        #endregion

        #region transport command predicates

        /// <summary>
        /// Allows transport when the playlist has items, the player can stop, pause or play, and
        /// the device supports a video source. A busy device is still allowed when the player can
        /// pause, so a busy device can be paused but not started.
        /// </summary>
        private bool CanUserUseTransportControls()
        {
            var hasCurrentDevice = SelectedDevice != null;
            var fromVideoSource = hasCurrentDevice && SelectedDevice.IsVideoSourceSupported;

            var hasAnyItemInPlaylist = _mainController.PlaylistItems.Count > 0;
            var isCurrentPlaybackDeviceBusy = hasCurrentDevice && SelectedDevice.IsBusy;

            var canPlayerStop = _mainController.Player.CanStop;
            var canPlayerPlay = _mainController.Player.CanPlay;
            var canPlayerPause = _mainController.Player.CanPause;

            var canControlMedia = hasAnyItemInPlaylist && (canPlayerStop || canPlayerPause || canPlayerPlay);
            var couldUseTransportControls = canControlMedia && fromVideoSource &&
                                            (!isCurrentPlaybackDeviceBusy || canPlayerPause);

            return couldUseTransportControls;
        }

        #endregion

        #region software update interface commands

        public bool IsSoftwareUpdateInterfaceShowing => _isSoftwareUpdateInterfaceShowing;

        public ObservableCollection<SoftwareUpdateViewModel> PendingSoftwareUpdates => _pendingSoftwareUpdates;

        #endregion

        #region user feedback interface commands

        /// <summary>
        /// True if any of the three slide-in panels is open.
        /// </summary>
        public bool IsAnyPopupSliderShowing => IsDevicesListShowing || IsPlaylistShowing || IsSoftwareUpdateInterfaceShowing;

        #endregion

        #region license control commands

        /// <summary>
        /// The license attempt's result is not awaited, so both notifications are raised as soon as
        /// the call returns, not when any work it starts finishes.
        /// </summary>
        public void RequestLicenseReload()
        {
            _mainController.YellAtUserForLicense("No license found.");
            _mainController.TryLicenseProductAsync();

            RaisePropertyChanged(nameof(IsLicensed));
            RaisePropertyChanged(nameof(LicensedTo));
        }

        /// <summary>
        /// As with reload, activation is not awaited, so bindings re-read the license values right
        /// after the call returns.
        /// </summary>
        public void AttemptActivation(string licenseKey)
        {
            _mainController.ActivateProductAsync(licenseKey);

            RaisePropertyChanged(nameof(IsLicensed));
            RaisePropertyChanged(nameof(LicensedTo));
        }

        /// <summary>
        /// Records the controller's current check date as the daily check time before the license
        /// values are re-raised.
        /// </summary>
        public void NotifyLicensedSuccessfully()
        {
            _mainController.SetDailyCheckAt(_mainController.CurrentApplicationCheckDate);

            RaisePropertyChanged(nameof(IsLicensed));
            RaisePropertyChanged(nameof(LicensedTo));
        }

        #endregion

        #region media track commands

        public bool IsTrackSelected(TrackModel trackModel) => trackModel.IsSelected;

        #endregion

        #region user feedback subsystem

        /// <summary>
        /// Marks the feedback wait state and stops the feedback timer; the null-conditional call
        /// does nothing when no timer has been assigned.
        /// </summary>
        public void ShowUserFeedbackUI()
        {
            _inWaitingForUserFeedbackState = true;

            _askFeedbackTimer?.Stop();
        }

        /// <summary>
        /// Picks pause while the player reports playing and play otherwise, so the same call starts
        /// or pauses playback.
        /// </summary>
        public void TogglePlayPaused()
        {
            if (IsPlaying)
                _pauseCommand.Execute(this);
            else
                _playCommand.Execute(this);
        }

        #endregion
    }
}
