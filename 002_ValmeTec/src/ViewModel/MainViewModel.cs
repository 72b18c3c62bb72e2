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
using System.Windows.Threading;
using ValmeTec.Logic;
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
        /// Rebuilt from the controller's devices and playlist whenever it reports a change.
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
        private bool _isBuyScreenShowing;
        private bool _isSoftwareUpdateInterfaceShowing;
        private bool _isConnectingSpinnerVisible;
        private bool _isConnectedToDevice;
        private ObservableCollection<SoftwareUpdateViewModel> _pendingSoftwareUpdates;
        private bool _isSoftwareUpdateDownloading;
        private bool _isSoftwareUpdateAvailable;
        private bool _isSoftwareUpdateDownloaded;
        private bool _isSoftwareUpdateApplying;
        private bool _isSoftwareUpdateNotYetApplied;

        private readonly RelayCommand _showSoftwareUpdateInterfaceCommand;
        private readonly RelayCommand _hideSoftwareUpdateInterfaceCommand;
        private readonly RelayCommand _restartAppCommand;
        private readonly RelayCommand _applySoftwareUpdateCommand;

        private HashSet<VideoStreamingProblem> _streamingProblems;
        private readonly RelayCommand<MediaItemViewModel> _startMediaItemCommand;
        private readonly RelayCommand<MediaItemViewModel> _removeMediaItemCommand;
        private readonly Timer _hideInfoMessageTimer;
        private readonly Timer _hideWarningMessageTimer;
        /// <summary>
        /// Runs while the program is unlicensed and playing; when it elapses the unlicensed screen
        /// is shown. Extending the trial starts a new period.
        /// </summary>
        private readonly Timer _demoTimer;
        private readonly Timer _positionTimer;
        /// <summary>
        /// Slider position as a fraction from 0 to 1, written by the window and by position updates
        /// and read back by NotifySeekFinished to compute the target time.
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
        private string _infoMessageText;
        private InfoWarningVisibility _infoMessageVisibility;
        private double _currentDeviceVolume;
        private bool _isLicensed;
        private string _licensedTo;

        public event Action OnOpenFileUserInterfaceRequested;

        public event Action OnBuyLicenseUserInterfaceRequested;

        /// <summary>
        /// Mirrors the id last requested through SelectedDevice or SelectDevice, even when no
        /// device in the list matched it.
        /// </summary>
        private Guid _selectedDeviceId;

        /// <summary>
        /// Empty collections for the designer; commands and timers stay unset.
        /// </summary>
        public MainViewModel()
        {
            // Creates a view-model with no controller; only useful from within WPF design view
            _playbackDevices = new ObservableCollection<PlaybackDeviceViewModel>();
            _playlistItems = new ObservableCollection<MediaItemViewModel>();
            _pendingSoftwareUpdates = new ObservableCollection<SoftwareUpdateViewModel>();
            _streamingProblems = new HashSet<VideoStreamingProblem>();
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
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>
        public MainViewModel(MainController mainController)
        {
            Debug.WriteLine($"{nameof(MainViewModel)}.constructor() called.");

            _mainController = mainController;
            _playbackDevices = new ObservableCollection<PlaybackDeviceViewModel>();
            _playlistItems = new ObservableCollection<MediaItemViewModel>();
            _streamingProblems = new HashSet<VideoStreamingProblem>();
            _pendingSoftwareUpdates = new ObservableCollection<SoftwareUpdateViewModel>();

            // Opening files needs a device that supports a video source and can play; the view
            // subscribes to the event to show its own file dialog.
            _openFilesCommand = new RelayCommand(
                () => OnOpenFileUserInterfaceRequested?.Invoke(),
                CanPlayOnDevice);

            _playCommand = new RelayCommand(
                () => _mainController.StartPlayback(false),
                _mainController.CanStartPlayback);

            // Pause has no CanExecute predicate, so it is always enabled; this lets
            // TogglePlayPaused pause whatever the transport predicates say.
            _pauseCommand = new RelayCommand(
                () => _mainController.PausePlayback());

            _stopCommand = new RelayCommand(
                () => _mainController.StopPlayback(),
                _mainController.CanStopPlayback);

            _skipNextCommand = new RelayCommand(
                () => _mainController.MoveToNextMediaItem(),
                _mainController.CanMoveToNextMediaItem);

            _skipBackCommand = new RelayCommand(
                () => _mainController.MoveToPreviousMediaItem(),
                _mainController.CanMoveToPreviousMediaItem);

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
                () => _mainController.RestartApp(),
                () => IsSoftwareUpdateDownloaded || IsSoftwareUpdateApplying);

            _applySoftwareUpdateCommand = new RelayCommand(
                () => _mainController.ApplySoftwareUpdate(),
                () => IsSoftwareUpdateDownloaded);

            // Playback is handed to StartPlayingMediaItem on the currently selected device; a null
            // parameter disables the command.
            _startMediaItemCommand = new RelayCommand<MediaItemViewModel>(
                item => StartPlayingMediaItem(item.MediaItem, _mainController.SelectedDevice),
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

                                    _mainController.RemoveMediaItem(mediaItem.Guid);
                                    var isCurrentlyPlaying = _mainController.GetMediaItemCurrentlyPlaying() == mediaItem;

                                    if (isCurrentlyPlaying)
                                        _mainController.StopPlayback();
                                });
                    },
                m => true);

            // The controller's events arrive on any thread; what the window reads is refreshed on
            // the UI thread.
            _mainController.OnPlaybackDevicesChanged += (sender, args) => OnUiThread(RefreshPlaybackDevices);
            _mainController.OnActiveDeviceChanged += (sender, args) => OnUiThread(RefreshPlaybackDevices);
            _mainController.OnPlaylistChanged += (sender, args) => OnUiThread(RefreshPlaylist);
            _mainController.OnPlaybackStateChanged += (sender, args) => OnUiThread(RefreshPlaybackState);
            _mainController.OnStreamingProblemChanged += (sender, args) => OnUiThread(RefreshStreamingProblems);
            _mainController.OnShowMessageToUser += message => OnUiThread(() => ShowInfoMessage(message, false));
            _mainController.OnLicenseChanged += () => OnUiThread(() => ApplyLicenseState(_mainController.IsLicensed));
            _mainController.OnUpdateStatusChanged += () => OnUiThread(RefreshSoftwareUpdates);
            _mainController.OnBonjourStatusChanged += () => OnUiThread(() => RaisePropertyChanged(nameof(IsBonjourMissing)));

            _seekPercentage = 0.0;
            _isMuted = false;
            _rememberedVolume = null;
            _currentItem = null;
            _currentMediaItemDescription = null;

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

            // One-shot: the demo period counts playback from the moment it is started.
            _demoTimer = new Timer(TimeSpan.FromSeconds(AppConstants.DemoDurationSeconds).TotalMilliseconds);
            _demoTimer.Elapsed += (sender, args) => OnUiThread(DemoPeriodElapsed);
            _demoTimer.AutoReset = false;

            // Repeating one-second timer: the seek bar and play times follow the playback position.
            _positionTimer = new Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
            _positionTimer.Elapsed += (sender, args) => OnUiThread(RefreshPlaybackPosition);
            _positionTimer.AutoReset = true;
            _positionTimer.Start();

            // Collection changes are raised as changes of the property itself so bindings that
            // watch the property, not the collection, refresh too.
            _pendingSoftwareUpdates.CollectionChanged +=
                (sender, args) => RaisePropertyChanged(nameof(PendingSoftwareUpdates));

            _isLicensed = _mainController.IsLicensed;
            _licensedTo = _mainController.LicensedTo;
        }

        public bool IsFirstRun => _mainController.IsFirstRun;

        public bool IsSoftwareUpdateDownloading => _isSoftwareUpdateDownloading;

        public bool IsSoftwareUpdateAvailable => _isSoftwareUpdateAvailable;

        public bool IsSoftwareUpdateDownloaded => _isSoftwareUpdateDownloaded;

        public bool IsSoftwareUpdateApplying => _isSoftwareUpdateApplying;

        public bool IsSoftwareUpdateNotYetApplied => _isSoftwareUpdateNotYetApplied;

        /// <summary>
        /// Shows the running program's version, prefixed with "v".
        /// </summary>
        public string VersionText => "v" + typeof(MainViewModel).Assembly.GetName().Version;

        /// <summary>
        /// Updates the software update flags and the list of available releases from the
        /// controller's update status.
        /// </summary>
        private void RefreshSoftwareUpdates()
        {
            var status = _mainController.SoftwareUpdateStatus;
            _isSoftwareUpdateDownloading = status == SoftwareUpdateStatus.UpdatesDownloading;
            _isSoftwareUpdateAvailable = status == SoftwareUpdateStatus.UpdatesAvailable || status == SoftwareUpdateStatus.UpdatesDownloaded;
            _isSoftwareUpdateDownloaded = status == SoftwareUpdateStatus.UpdatesDownloaded;
            _isSoftwareUpdateApplying = status == SoftwareUpdateStatus.UpdatesApplying;
            _isSoftwareUpdateNotYetApplied = status != SoftwareUpdateStatus.UpdatesApplied;

            _pendingSoftwareUpdates.Clear();
            foreach (var release in _mainController.AvailableSoftwareUpdates ?? new List<ReleaseEntry>())
                _pendingSoftwareUpdates.Add(new SoftwareUpdateViewModel(release));

            RaisePropertyChanged(nameof(IsSoftwareUpdateDownloading), nameof(IsSoftwareUpdateAvailable), nameof(IsSoftwareUpdateDownloaded),
                nameof(IsSoftwareUpdateApplying), nameof(IsSoftwareUpdateNotYetApplied));
            _restartAppCommand.RaiseCanExecuteChanged();
            _applySoftwareUpdateCommand.RaiseCanExecuteChanged();
        }

        public bool IsBonjourMissing => _mainController.BonjourStatus == BonjourStatus.NotInstalled || _mainController.BonjourStatus == BonjourStatus.InstalledButFailedToStart;

        /// <summary>
        /// Info and warnings share one text and one visibility field, so a new message replaces
        /// whatever is on screen.
        /// </summary>
        private void ShowInfoMessage(string text, bool isWarning)
        {
            _infoMessageText = text;
            _infoMessageVisibility = isWarning ? InfoWarningVisibility.Loud : InfoWarningVisibility.Subtle;

            RaisePropertyChanged(nameof(InfoMessageText));
            RaisePropertyChanged(nameof(InfoMessageVisible));

            // Stop before Start restarts the five-second countdown, so repeated messages do not
            // hide early; both timers end by collapsing the popup.
            var hideTimer = isWarning ? _hideWarningMessageTimer : _hideInfoMessageTimer;
            hideTimer.Stop();
            hideTimer.Start();
        }

        public string InfoMessageText => _infoMessageText;

        public bool InfoMessageVisible => _infoMessageVisibility != InfoWarningVisibility.Hidden;

        public RelayCommand PlayCommand => _playCommand;

        public RelayCommand StopCommand => _stopCommand;

        public RelayCommand PauseCommand => _pauseCommand;

        public RelayCommand SkipNextCommand => _skipNextCommand;

        public RelayCommand SkipBackCommand => _skipBackCommand;

        public RelayCommand BuyLicenseCommand => _buyLicenseCommand;

        /// <summary>
        /// Only the flag is stored; LicensedTo and the other dependent properties are re-raised so
        /// bindings read the current values.
        /// </summary>
        internal void ApplyLicenseState(bool isLicensed)
        {
            _isLicensed = isLicensed;
            _licensedTo = _mainController.LicensedTo;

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
                        if (device != null && !device.IsUnavailable)
                            _mainController.StartPlaying(media.Guid, true);
                    });
        }

        public string CurrentMediaItemDescription => _currentMediaItemDescription;

        /// <summary>
        /// Turns a drag from removeIndex to insertIndex into a controller move; the playlist has no
        /// placeholder row, so both are the controller's indexes and the end is Count - 1.
        /// </summary>
        public void HandleMoveIndex(int removeIndex, int insertIndex)
        {
            // Dropping an item onto its own position does nothing.
            if (removeIndex == insertIndex)
            {
                Debug.WriteLine("Not moving - same index as to be moved to.");
                return;
            }

            _mainController.ReorderPlaylist(removeIndex, insertIndex);
        }

        public HashSet<VideoStreamingProblem> StreamingProblems => _streamingProblems;

        /// <summary>
        /// The controller owns the problem set; this takes a copy of it when it changes.
        /// </summary>
        private void RefreshStreamingProblems()
        {
            _streamingProblems = _mainController.StreamingProblems;
            RaisePropertyChanged(nameof(StreamingProblems));
        }

        /// <summary>
        /// Called by both hide timers, so whichever fires collapses the popup whether it showed an
        /// info or a warning.
        /// </summary>
        private void HideAllInfoNotificationPopups()
        {
            _infoMessageVisibility = InfoWarningVisibility.Hidden;
            RaisePropertyChanged(nameof(InfoMessageVisible));
        }

        public Guid SelectedDeviceId => _selectedDeviceId;

        public PlaybackDevice SelectedDevice
        {
            get { return _mainController.SelectedDevice; }
            // Matches by Guid against the listed devices; with no match the controller's
            // device stays as it was, yet the stored id and its notification still update. A null
            // value throws on reading Guid.
            set
            {
                var desiredDeviceId = value.Guid;
                var matchingDevice = _playbackDevices.FirstOrDefault(d => d.PlaybackDevice.Guid == desiredDeviceId);

                if (matchingDevice != null)
                    _mainController.SwitchActiveDevice(matchingDevice.PlaybackDevice);

                _selectedDeviceId = desiredDeviceId;
                RaisePropertyChanged(nameof(SelectedDeviceId));
            }
        }

        public string SelectedDeviceName => SelectedDevice?.Name;

        /// <summary>
        /// Debug.Assert checks only in debug builds; in release an unknown id passes null to the
        /// controller.
        /// </summary>
        public void SelectDevice(Guid deviceId)
        {
            var device = _playbackDevices.FirstOrDefault(d => d.PlaybackDevice.Guid == deviceId);

            Debug.Assert(device != null, "The device cannot be null here.");
            _mainController.SwitchActiveDevice(device?.PlaybackDevice);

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

        [DependentProperties(new[] { nameof(ShouldShowUnlicensedScreen) })]
        public bool IsBuyScreenShowing
        {
            get { return _isBuyScreenShowing; }
            set { Set(nameof(IsBuyScreenShowing), ref _isBuyScreenShowing, value); }
        }

        public bool IsLicensed => _isLicensed;

        public string LicensedTo => _licensedTo;

        /// <summary>
        /// Visible while the playlist is empty, the same count IsPlaylistEmpty uses.
        /// </summary>
        public bool IsWelcomeScreenVisible => PlaylistItems.Count == 0;

        public bool IsDropFilesHintVisible => IsWelcomeScreenVisible && !IsDevicesListShowing;

        public bool IsWelcomeHintRequired => !IsDevicesListShowing && !IsPlaylistShowing;

        public bool IsVideoPlayingOnExternalDisplay => _mainController.IsVideoPlayingOnExternalDisplay;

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
                var normalizedValue = Utils.MathUtils.ClipToRange(value/100, 0.0, 1.0);
                _mainController.CurrentDeviceVolume = normalizedValue;

                Debug.WriteLine("Device volume normalized value: " + normalizedValue);

                // update the right property manually, but don't notify consumers
                // allowing each consumer of this property to be independent.
                _currentDeviceVolume = normalizedValue*100;
            }
        }

        public bool CurrentDeviceSupportsVolumeSetting => _mainController.CurrentDeviceSupportsVolumeSetting;

        /// <summary>
        /// Lists the controller's devices again, and the selected device's volume.
        /// </summary>
        private void RefreshPlaybackDevices()
        {
            _playbackDevices.Clear();
            foreach (var device in _mainController.PlaybackDevices.OrderBy(device => device.Priority))
                _playbackDevices.Add(new PlaybackDeviceViewModel(device));

            _selectedDeviceId = _mainController.SelectedDeviceId;
            _currentDeviceVolume = _mainController.CurrentDeviceVolume*100;
            RaisePropertyChanged(nameof(PlaybackDevices), nameof(SelectedDevice), nameof(SelectedDeviceId), nameof(SelectedDeviceName),
                nameof(CurrentDeviceVolume), nameof(CurrentDeviceSupportsVolumeSetting), nameof(IsVideoPlayingOnExternalDisplay));
            RefreshCommands();
        }

        #endregion

        #region media playback control properties

        private PlaybackState CurrentPlaybackState
        {
            get
            {
                var playing = _mainController.GetMediaItemCurrentlyPlaying();
                return playing == null ? PlaybackState.Queued : _mainController.GetPlaybackStateForMediaItem(playing.Guid);
            }
        }

        /// <summary>
        /// True while playing or while the player reports paused.
        /// </summary>
        public bool IsPlayingOrPaused => IsPlaying || CurrentPlaybackState == PlaybackState.Paused;

        public bool IsPlaying => CurrentPlaybackState == PlaybackState.Playing;

        public bool ShouldMaintainAspectRatio => true;

        public bool IsPlaylistEmpty => PlaylistItems.Count == 0;

        /// <summary>
        /// The warning appears only after the first run without a license.
        /// </summary>
        public bool ShouldShowInvalidLicenseWarning => !IsLicensed && !IsFirstRun;

        public void ShowPurchaseInstructions()
        {
            _buyLicenseCommand.Execute(this);
        }

        /// <summary>
        /// The trial change happens in the controller, and a new demo period starts; the two
        /// license-dependent flags are re-raised so the view reads them again.
        /// </summary>
        public void ExtendTrialPeriod()
        {
            _mainController.ResetTrial();
            IsBuyScreenShowing = false;
            _demoTimer.Stop();
            _demoTimer.Start();

            RaisePropertyChanged(nameof(ShouldShowInvalidLicenseWarning));
            RaisePropertyChanged(nameof(ShouldShowUnlicensedScreen));
        }

        /// <summary>
        /// The end of the demo period: unlicensed, the unlicensed screen is shown and the
        /// controller falls back from the device it was playing on.
        /// </summary>
        private void DemoPeriodElapsed()
        {
            if (IsLicensed)
                return;

            IsBuyScreenShowing = true;
            _mainController.NotifyUnlicensedScreenShown();
            RaisePropertyChanged(nameof(ShouldShowUnlicensedScreen));
        }

        public bool ShouldShowUnlicensedOptions => !IsLicensed;

        public bool ShouldShowUnlicensedScreen => !IsLicensed && IsBuyScreenShowing;

        public ObservableCollection<PlaybackDeviceViewModel> PlaybackDevices => _playbackDevices;

        public ObservableCollection<MediaItemViewModel> PlaylistItems => _playlistItems;

        public bool IsLoopPlaylistEnabled
        {
            get { return UserPreferences.LoopMode; }
            set { UserPreferences.LoopMode = value; }
        }

        /// <summary>
        /// Reports through added whether the file went into the playlist.
        /// </summary>
        public void AddFileToPlayList(string filename, out bool added)
        {
            _mainController.AddToPlaylist(new Uri(filename));
            added = true;
        }

        /// <summary>
        /// Lists the controller's playlist again.
        /// </summary>
        private void RefreshPlaylist()
        {
            _playlistItems.Clear();
            int index = 0;
            foreach (var mediaItem in _mainController.Playlist)
                _playlistItems.Add(new MediaItemViewModel(mediaItem, index++, this));

            RaisePropertyChanged(nameof(PlaylistItems), nameof(IsPlaylistEmpty), nameof(IsWelcomeScreenVisible),
                nameof(IsDropFilesHintVisible), nameof(CurrentMediaItemDescription));
            RefreshCommands();
        }

        /// <summary>
        /// Follows the controller's playback state; unlicensed, the first playback starts the demo
        /// period.
        /// </summary>
        private void RefreshPlaybackState()
        {
            _currentItem = _mainController.GetMediaItemCurrentlyPlaying();
            _currentMediaItemDescription = _currentItem == null ? null : System.IO.Path.GetFileName(_currentItem.FileUri.LocalPath);

            if (!IsLicensed && IsPlaying && !_demoTimer.Enabled && !IsBuyScreenShowing)
                _demoTimer.Start();

            RaisePropertyChanged(nameof(IsPlaying), nameof(IsPlayingOrPaused), nameof(ShouldShowUserInterface),
                nameof(IsVideoPlayingOnExternalDisplay), nameof(CurrentMediaItemDescription));
            RefreshCommands();
        }

        private void RefreshCommands()
        {
            _openFilesCommand.RaiseCanExecuteChanged();
            _playCommand.RaiseCanExecuteChanged();
            _stopCommand.RaiseCanExecuteChanged();
            _skipNextCommand.RaiseCanExecuteChanged();
            _skipBackCommand.RaiseCanExecuteChanged();
            _startMediaItemCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Queues an action on the UI thread.
        /// </summary>
        private static void OnUiThread(Action action)
        {
            DispatcherHelper.UIDispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }

        #endregion

        #region media playlist position and info status properties

        /// <summary>
        /// The seek bar's position as a fraction from 0 to 1; the window writes it when the user
        /// clicks the bar, which seeks there.
        /// </summary>
        public double SeekPercentage
        {
            get { return _seekPercentage; }
            set
            {
                Set(nameof(SeekPercentage), ref _seekPercentage, value);
                NotifySeekFinished();
            }
        }

        /// <summary>
        /// True within one second of the last NotifySeekStarting call.
        /// </summary>
        public bool IsBusySeeking => DateTime.Now - _lastSeekOperation < TimeSpan.FromSeconds(1);

        /// <summary>
        /// Reads the position from the controller; nothing is shown until the duration is known.
        /// </summary>
        private void RefreshPlaybackPosition()
        {
            var position = _mainController.GetPlaybackPosition(out TimeSpan duration);
            if (duration == TimeSpan.Zero || duration == TimeSpan.MaxValue || IsBusySeeking)
                return;

            _seekPercentage = Utils.MathUtils.ClipToRange(position, 0.0, 1.0);
            _seekPosition = TimeSpan.FromSeconds(_seekPercentage*duration.TotalSeconds);

            RaisePropertyChanged(nameof(SeekPercentage));
            RaisePropertyChanged(nameof(PlayTimeText));
            RaisePropertyChanged(nameof(PlayTimeRemainingText));
        }

        public string PlayTimeText => _seekPosition.ToString(@"h\:mm\:ss");

        public string PlayTimeRemainingText
        {
            get
            {
                var duration = _mainController.GetCurrentMediaDuration();
                var durationRemaining = duration == TimeSpan.MaxValue ? TimeSpan.Zero : duration - _seekPosition;
                return durationRemaining.ToString(@"h\:mm\:ss");
            }
        }

        public void NotifySeekStarting()
        {
            Debug.WriteLine("Seeking beginning");

            _lastSeekOperation = DateTime.Now;
        }

        public void NotifySeekFinished()
        {
            // set the current seek position to that of the slider.
            Debug.WriteLine("Seeking ending");

            // The slider fraction is mapped onto the current item's duration; at 0.25 of a 200 s
            // item the player is told 50 s.
            _mainController.GetPlaybackPosition(out TimeSpan duration);
            if (duration == TimeSpan.Zero || duration == TimeSpan.MaxValue)
                return;

            _lastSeekOperation = DateTime.Now;
            _mainController.SetPlaybackPosition(TimeSpan.FromSeconds(_seekPercentage*duration.TotalSeconds));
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
        public bool ShouldShowUserInterface => !IsPlaying;

        #endregion

        #region device control commands

        /// <summary>
        /// Needs a selected device that supports video and is available.
        /// </summary>
        private bool CanPlayOnDevice()
        {
            var hasCurrentDevice = SelectedDevice != null;
            var fromVideoSource = hasCurrentDevice && SelectedDevice.SupportsVideo;
            var useableForPlayback = fromVideoSource && !SelectedDevice.IsUnavailable;

            return useableForPlayback;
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
        /// Loads the licence file again; the controller reports the result through its licence
        /// event.
        /// </summary>
        public void RequestLicenseReload()
        {
            _mainController.ReloadLicense();

            RaisePropertyChanged(nameof(IsLicensed));
            RaisePropertyChanged(nameof(LicensedTo));
        }

        /// <summary>
        /// A refused key is shown as a warning; the controller reports a success itself.
        /// </summary>
        public void AttemptActivation(string licenseKey)
        {
            try
            {
                _mainController.AttemptActivation(licenseKey);
            }
            catch (ApplicationException refusal)
            {
                ShowInfoMessage(refusal.Message, true);
            }

            RaisePropertyChanged(nameof(IsLicensed));
            RaisePropertyChanged(nameof(LicensedTo));
        }

        #endregion

        #region user feedback subsystem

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
