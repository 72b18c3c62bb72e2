/*
 * Code-behind for the main player window, which binds to a MainViewModel and turns its
 * property-change notifications into visual-state switches, cursor changes and VLC surface
 * updates. User input from buttons, toggles, drag-and-drop and mouse gestures is forwarded back to
 * the view model. Startup runs a chain of storyboards: the first-run animation's completion starts
 * the startup animation, which also starts the licensed-to banner. Video shows only while the
 * surface's Background holds the player's VideoBrush. The window draws its own chrome, so
 * dragging, maximise and restore, and corner resizing through a Win32 system command are handled
 * here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;
using ValmeTec.Logic;
using ValmeTec.Utils;
using ValmeTec.View;
using ValmeTec.ViewModel;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.IO;
using Vlc.DotNet.Core;
using Vlc.DotNet.Wpf;
using ValmeTec.Types;
using System.Linq;
using System.Diagnostics;

namespace ValmeTec
{
	public partial class MainWindow : ConstantAspectRatioWindow {
		// Our View Model.
		MainViewModel viewModel;
		/// <summary>
		/// Each storyboard field holds an animation only while its handler is attached; the
		/// handlers set it back to null, which lets LicensedToAnimFinished tell whether an earlier
		/// run is still active.
		/// </summary>
		Storyboard firstRunAnim = null, startupAnim = null, licensedToAnimation = null;

		/// <summary>
		/// Win32 message and system-command codes that ResizeThumb_MouseLeftButtonDown sends so the
		/// operating system runs its own resize loop from a bottom corner.
		/// </summary>
		const uint WM_SYSCOMMAND = 0x0112;
		const int SC_SIZE_BOTTOMLEFT = 0xF007;
		const int SC_SIZE_BOTTOMRIGHT = 0xF008;

		[global::System.Runtime.InteropServices.DllImport("User32.dll")]
		public static extern bool ReleaseCapture();
		/// <summary>
		/// SendMessage is synchronous, so a call that starts a resize returns only after the OS
		/// resize loop ends.
		/// </summary>
		[global::System.Runtime.InteropServices.DllImport("User32.dll", CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
		private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

		/// <summary>
		/// Called once from the constructor and starts in the closed state with no transition.
		/// Begin(this, true) makes the storyboard controllable, which the later Stop(this) call
		/// needs.
		/// </summary>
		void Startup() {
			// Open the UI in the closed state.
			VisualStateManager.GoToElementState(LayoutRoot, this.stoppedState.Name, false);

			firstRunAnim = (Storyboard) FindResource("FirstRunAnimation");
			firstRunAnim.Completed += FirstRunAnimCompleted;
			firstRunAnim.Begin(this, true);
		}

		/// <summary>
		/// Detaches before stopping and clearing the field, so the same storyboard instance does
		/// not re-enter this handler if it is begun again.
		/// </summary>
		void FirstRunAnimCompleted(object e, EventArgs i) {
			firstRunAnim.Completed -= FirstRunAnimCompleted;
			firstRunAnim.Stop(this);
			firstRunAnim = null;
			StartUpAnimation();
		}

		/// <summary>
		/// Switches to the playing state with no transition, then starts the startup storyboard and
		/// the licensed-to banner together.
		/// </summary>
		void StartUpAnimation() {
			VisualStateManager.GoToElementState(LayoutRoot, this.playingState.Name, false);
			startupAnim = (Storyboard) FindResource("StartUpAnimation");
			startupAnim.Begin(this, true);
			startupAnim.Completed += StartUpAnimFinished;
			LicensedToAnimFinished();
		}

		void StartUpAnimFinished(object e, EventArgs i) {
			startupAnim.Completed -= StartUpAnimFinished;
			startupAnim.Stop(this);
			startupAnim = null;
		}

		/// <summary>
		/// Does nothing when unlicensed. A run still in progress is first stopped and detached, so
		/// two handlers never stack on one storyboard. Called at startup and again each time
		/// LicensedTo changes.
		/// </summary>
		void LicensedToAnimFinished() {
			if(viewModel.IsLicensed) {
				if(licensedToAnimation != null) {
					licensedToAnimation.Changed -= LicensedToAnimFinishing;
					licensedToAnimation.Stop(this);
					licensedToAnimation = null;
				}
				licensedToAnimation = (Storyboard) FindResource("LicensedToAnimation");
				licensedToAnimation.Begin(this, true);
				licensedToAnimation.Changed += LicensedToAnimFinishing;
			}
		}

		/// <summary>
		/// Listens to Changed rather than Completed: on the first notification it detaches itself,
		/// stops the banner and leaves the field null for the next LicensedToAnimFinished.
		/// </summary>
		void LicensedToAnimFinishing(object e, EventArgs i) {
			licensedToAnimation.Changed -= LicensedToAnimFinishing;
			licensedToAnimation.Stop(this);
			licensedToAnimation = null;
		}

		void RemoveFirstRunGrid() {
			// The cast assumes firstRunGrid sits directly in a Grid; any other parent throws
			// InvalidCastException.
			var parent = (Grid) VisualTreeHelper.GetParent(firstRunGrid);
			parent.Children.Remove(firstRunGrid);
		}
	
		/// <summary>
		/// Single handler for every view-model notification, matched on property-name strings;
		/// names not listed are ignored. These switches use transitions, unlike the startup ones.
		/// </summary>
		void OnPropertyChanged(object sender, PropertyChangedEventArgs e) {
			if(e.PropertyName == "ShouldShowUserInterface") {
				bool visible = viewModel.ShouldShowUserInterface;
				VisualStateManager.GoToElementState(LayoutRoot, visible ? this.playingState.Name : this.stoppedState.Name, true);
				// The mouse cursor hides whenever the controls are hidden.
				this.Cursor = visible ? Cursors.Arrow : Cursors.None;
			} else if(e.PropertyName == "ShouldMaintainAspectRatio") {
				ShouldMaintainAspectRatio = viewModel.ShouldMaintainAspectRatio;
			} else if(e.PropertyName == "InfoMessageVisible") {
				VisualStateManager.GoToElementState(LayoutRoot, viewModel.InfoMessageVisible ? this.infoMessageVisibleState.Name : this.infoMessageHiddenState.Name, true);
			} else if(e.PropertyName == "InfoMessageText") {
				infoMessageTextBlock.Text = viewModel.InfoMessageText;
			} else if(e.PropertyName == "StreamingProblems") {
				DisplayStreamingProblems(viewModel.StreamingProblems);
			} else if(e.PropertyName == "IsBuyScreenShowing") {
				VisualStateManager.GoToElementState(LayoutRoot, viewModel.IsBuyScreenShowing ? this.buyScreenShownState.Name : this.buyScreenHiddenState.Name, true);
			} else if(e.PropertyName == "LicensedTo") {
				// Restarting the banner is queued through UIAction.BeginInvoke instead of running
				// inside the notification.
				Utils.UIAction.BeginInvoke(() => LicensedToAnimFinished());
			} else if(e.PropertyName == "IsVideoPlayingOnExternalDisplay") {
				// Nothing plays, or a remote device does: the window's player shows nothing.
				if(viewModel.IsVideoPlayingOnExternalDisplay || viewModel.CurrentMediaItemDescription == null) {
					TurnOffVLCRendering();
				}
			}
		}

		/// <summary>
		/// A null or empty set shows the no-problems state. Otherwise one message is chosen by
		/// priority: DeviceNotContactable, then DeviceNotResponding, then TranscodingTooSlow. For
		/// example, a set with both DeviceNotResponding and TranscodingTooSlow shows only the
		/// responding text. Any other value keeps the previous text and calls Devel.DebuggerBreak.
		/// </summary>
		void DisplayStreamingProblems(HashSet<VideoStreamingProblem> streamingProblems) {
			if(streamingProblems == null || !streamingProblems.Any()) {
				VisualStateManager.GoToElementState(LayoutRoot, this.noStreamingProblemsState.Name, true);
			} else {
				VisualStateManager.GoToElementState(LayoutRoot, this.streamingProblemsState.Name, true);
	
				if(streamingProblems.Contains(VideoStreamingProblem.DeviceNotContactable)) {
					commProblemText.Text = "We are calling out to your playback device but it isn't hearing us. Please make sure your firewall is set up to allow ValmeTec access to your network.";
				} else if(streamingProblems.Contains(VideoStreamingProblem.DeviceNotResponding)) {
					commProblemText.Text = "Your playback device can hear us talking to it, but it's having trouble speaking back to us. Please ask a tech-savvy friend to check that your firewall is set up to allow ValmeTec and your playback device to speak to each other. Also, if you're connecting to your network via NAT (this is possible if you're running in a virtual machine) then you'll need to change your networking to use 'Bridged' mode instead.";
				} else if(streamingProblems.Contains(VideoStreamingProblem.TranscodingTooSlow)) {
					commProblemText.Text = "Your computer is struggling to keep up with this video. This can occur with high definition videos on older computers. It can also occur when there are other programs running in the background, when the video is being played from a slow networked drive, or when you have battery saving features turned on in your Windows power settings.";
				} else {
					Devel.DebuggerBreak();
				}
			}
		}

		/// <summary>
		/// Blanks the video only by removing the brush; the player itself keeps running.
		/// </summary>
		void TurnOffVLCRendering() {
			// Stop VLC drawing into the window.
			vlcSurface.Background = null;
		}

		/// <summary>
		/// Reached through Dispatcher.BeginInvoke from Player_Playing.
		/// </summary>
		void TurnOnVLCRendering() {
			// Allow VLC to draw into the window.
			vlcSurface.Background = vlcPlayer.VideoBrush;
		}

		/// <summary>
		/// Each picked file that still exists goes to AddFileToPlayList, whose out flag reports
		/// whether the playlist changed. The playlist panel closes only when at least one file was
		/// added, so cancelling, or adding nothing, leaves it open.
		/// </summary>
		public void ShowOpenFileUserInterface() {
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.FileName = "Video";
			dlg.DefaultExt = ".mp4";
			dlg.Filter = "Video files|*.mp4;*.mov;*.wmv;*.avi;*.mkv;*.m4v";
			dlg.Multiselect = true;

			bool result = dlg.ShowDialog() == true;
			bool addedAny = false;

			if(result) {
				foreach( var f in dlg.FileNames ) {
					if(File.Exists(f)) {
						viewModel.AddFileToPlayList(f, out bool added);
						if(added) {
							addedAny = true;
						}
					}
				}	
			}

			if(addedAny) {
				playlistToggleButton.IsChecked = false;
			}
		}

		/// <summary>
		/// Copies the chosen file to LicenseManager.LicenseFile, creating its folder first and
		/// overwriting any earlier licence, then asks the view model to reload. The playlist toggle
		/// is unchecked whenever the dialog is confirmed, even if the file has vanished.
		/// </summary>
		public void ShowBuyLicenseeUserInterface() {
			// Configure open file dialog box 
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.FileName = "License.lic";
			dlg.DefaultExt = ".lic";
			dlg.Filter = "License|*.lic";
			dlg.Multiselect = false;

			bool? result = dlg.ShowDialog();

			if(result == true) {
				var source = dlg.FileName;
				if(File.Exists(source)) {
					Directory.CreateDirectory(Logic.LicenseManager.LicenseFolder);
					File.Copy(source, Logic.LicenseManager.LicenseFile, overwrite: true);
					viewModel.RequestLicenseReload();
				}
				playlistToggleButton.IsChecked = false;
			}
		}

		/// <summary>
		/// InitializeComponent must run first so named elements exist. Handlers are attached before
		/// Startup, so notifications raised during startup still reach them.
		/// </summary>
		public MainWindow(MainViewModel viewModel) {
			InitializeComponent();

			this.viewModel = viewModel;
			DataContext = viewModel;
			viewModel.PropertyChanged += OnPropertyChanged;
			viewModel.OnOpenFileUserInterfaceRequested += ShowOpenFileUserInterface;
			viewModel.OnBuyLicenseUserInterfaceRequested += ShowBuyLicenseeUserInterface;
  
			Startup();
		}

		/// <summary>
		/// The rendering switch is posted through Dispatcher.BeginInvoke so the brush is set on the
		/// window's thread; the aspect-ratio update runs directly in this handler.
		/// </summary>
		private void Player_Playing(VlcControl sender, Vlc.DotNet.Core.VlcEventArgs<EventArgs> e) {
			Dispatcher.BeginInvoke((Action)TurnOnVLCRendering);
			UpdateVLCAspectRatio();
		}

		/// <summary>
		/// A size with zero width or height is skipped, so AspectRatio is never computed from an
		/// empty size.
		/// </summary>
		private void UpdateVLCAspectRatio() {
			var size = vlcPlayer.VideoProperties.Size;
			if(size.Height > 0 && size.Width > 0) {
				AspectRatio = size.Width / size.Height;
			}
		}
   
		/// <summary>
		/// Size animation is turned on only after the first render, so the window's initial sizing
		/// is not animated.
		/// </summary>
		void ConstantAspectRatioWindow_ContentRendered(object sender, EventArgs e) {
			IsSizeAnimationEnabled = true;
		}
  
		/// <summary>
		/// Disables the install button, swaps the two info texts and opens the download page with
		/// Process.Start.
		/// </summary>
		void bonjourDownloadButton_Click(object sender, RoutedEventArgs e) {
			installBonjourButton.IsEnabled = false;
			bonjourSecondaryInfo.Visibility = Visibility.Visible;
			bonjourRequirementInfo.Visibility = Visibility.Collapsed;
			Process.Start("https://www.apple.com/au/itunes/download/");
		}

		void visitPaymentPage_Click(object sender, RoutedEventArgs e) {
			Process.Start("https://payment.example");
		}

		void activateButton_Click(object sender, RoutedEventArgs e) {
			viewModel.AttemptActivation(licenseKeyTextBox.Text);
		}

		void buyButton_Click(object sender, RoutedEventArgs e) {
			viewModel.IsBuyScreenShowing = true;
		}

		void licenseKeyTextBox_GotFocus(object sender, RoutedEventArgs e) {
			licensePasteHint.Visibility = Visibility.Collapsed;
		}

		private void extendTrialButton_Click(object sender, RoutedEventArgs e) {
			viewModel.ExtendTrialPeriod();
		}

		private void extendTrialButton_Copy_Click(object sender, RoutedEventArgs e) {
			viewModel.ExtendTrialPeriod();
		}

		/// <summary>
		/// The same button extends the trial while the buy screen shows and requests purchase
		/// instructions otherwise.
		/// </summary>
		private void registerSoftwareButton_Click(object sender, RoutedEventArgs e) {
			if(viewModel.IsBuyScreenShowing) {
				viewModel.ExtendTrialPeriod();
			} else {
				viewModel.ShowPurchaseInstructions();
			}
		}

		private void devicesToggleButton_Checked(object sender, RoutedEventArgs e) {
			VisualStateManager.GoToElementState(LayoutRoot, this.devicesShownState.Name, true);
			viewModel.IsDevicesListShowing = true;
		}

		private void devicesToggleButton_Unchecked(object sender, RoutedEventArgs e) {
			VisualStateManager.GoToElementState(LayoutRoot, this.devicesHiddenState.Name, true);
			viewModel.IsDevicesListShowing = false;
		}

		private void playlistToggleButton_Checked(object sender, RoutedEventArgs e) {
			VisualStateManager.GoToElementState(LayoutRoot, this.playlistShownState.Name, true);
			viewModel.IsPlaylistShowing = true;
		}

		private void playlistToggleButton_Unchecked(object sender, RoutedEventArgs e) {
			VisualStateManager.GoToElementState(LayoutRoot, this.playlistHiddenState.Name, true);
			viewModel.IsPlaylistShowing = false;
		}

		/// <summary>
		/// A preview event fires before child controls handle the press, so any click first closes
		/// the popup sliders.
		/// </summary>
		private void Window_PreviewMouseDown(object e, MouseButtonEventArgs i) {
			viewModel.HideAllPopupSliders();
		}

		void MaxButton_Click(object e, RoutedEventArgs i) {
			WindowState = WindowState.Maximized;
		}

		void RestoreButton_Click(object e, RoutedEventArgs i) {
			WindowState = WindowState.Normal;
		}

		void MinButton_Click(object e, RoutedEventArgs i) {
			WindowState = WindowState.Minimized;
		}

		void CloseButton_Click(object e, RoutedEventArgs i) {
			Application.Current.Shutdown();
		}

		/// <summary>
		/// Presses over the playlist, devices, bottom bar or seek strip are left to those controls.
		/// A left double-click toggles maximise, and any left press here also closes an open panel.
		/// </summary>
		void TitleBar_MouseDown(object e, MouseButtonEventArgs i) {
			if(playlistArea.IsMouseOver) return;
			if(devicesArea.IsMouseOver) return;
			if(bottomArea.IsMouseOver) return;
			if(seekStrip.IsMouseOver) return;

			if (i.LeftButton != MouseButtonState.Pressed) {
				return;
			}
			if(i.ClickCount == 2) {
				ToggleMaximised();
			}
			if(viewModel.IsPlaylistShowing || viewModel.IsDevicesListShowing) {
				viewModel.HideAllPopupSliders();
			}
		}

		void TitleBarPanel_MouseDown(object e, MouseButtonEventArgs i) {
		}

		void ToggleMaximised() {
			if(WindowState == WindowState.Maximized) {
				WindowState = WindowState.Normal;
			} else {
				WindowState = WindowState.Maximized;
			}
		}

		void Window_StateChanged(object sender, EventArgs e) {
			ShowCorrectMaxRestoreButton();
		}

		void ShowCorrectMaxRestoreButton() {
			MaxButton.Visibility = WindowState == WindowState.Maximized ? Visibility.Collapsed : Visibility.Visible;
			RestoreButton.Visibility = WindowState == WindowState.Maximized ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Only the two bottom corner elements start a resize; any other sender returns. Size
		/// animation is off while the blocking OS resize loop runs and back on after SendMessage
		/// returns. Handled stops further WPF routing of the press.
		/// </summary>
		void ResizeThumb_MouseLeftButtonDown(object e, MouseButtonEventArgs i) {
			UIElement cornerContainer = (UIElement) e;
			IntPtr resizeType;
			if(cornerContainer == resizeCornerSE) {
				resizeType = (IntPtr)SC_SIZE_BOTTOMRIGHT;
			} else if(cornerContainer == resizeCornerSW) {
				resizeType = (IntPtr)SC_SIZE_BOTTOMLEFT;
			} else {
				return;
			}
			HwndSource hwnd = (HwndSource)PresentationSource.FromVisual(cornerContainer);

			IsSizeAnimationEnabled = false;
			SendMessage(hwnd.Handle, WM_SYSCOMMAND, resizeType, System.IntPtr.Zero);
			IsSizeAnimationEnabled = true;
			i.Handled = true;
		}

		void ResizeThumb_MouseUp(object sender, MouseButtonEventArgs e) {
		}

		/// <summary>
		/// Reports Copy for any dragged data; Page_Drop filters by format.
		/// </summary>
		void Page_DragEnter(object sender, DragEventArgs e) {
			e.Effects = DragDropEffects.Copy;
		}

		/// <summary>
		/// Only file-drop data is taken; other formats are ignored.
		/// </summary>
		void Page_Drop(object sender, DragEventArgs e) {
			if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
				var fileNames = (string[]) e.Data.GetData(DataFormats.FileDrop);

				AddFilesOrFoldersToPlaylist(fileNames);
			}
		}

		/// <summary>
		/// Folders are expanded first. The popup sliders close only if at least one path changed
		/// the playlist.
		/// </summary>
		void AddFilesOrFoldersToPlaylist(string[] fileNames) {
			fileNames = ExpandFolders(fileNames);
			
			bool anyAdded = false;
			foreach(string path in fileNames) {
				viewModel.AddFileToPlayList(path, out bool playlistChanged);
				if(playlistChanged) {
					anyAdded = true;
				}
			}

			if(anyAdded) {
				viewModel.HideAllPopupSliders();
			}
		}

		/// <summary>
		/// Each directory is replaced by every file beneath it, recursively and with no extension
		/// filter, so AddFileToPlayList decides what to accept; input order is kept. Example:
		/// ["a.mp4", "D"], where D holds x.mkv and sub\y.txt, becomes ["a.mp4", "D\x.mkv",
		/// "D\sub\y.txt"].
		/// </summary>
		string[] ExpandFolders(string[] originalPaths) {
			var files = new List<string>();
			foreach(var path in originalPaths) {
				if(IsDirectory(path)) {
					files.AddRange(Directory.GetFiles(path, "*.*", SearchOption.AllDirectories));
				} else {
					files.Add(path);
				}
			}
			return files.ToArray();
		}

		static bool IsDirectory(string path) {
			var attributes = File.GetAttributes(path);
			return (attributes & FileAttributes.Directory) == FileAttributes.Directory;
		}
 
		/// <summary>
		/// Runs for every left press in the window. The press's x position relative to the slider
		/// becomes a 0..1 seek fraction. For example, x = 150 on a 600-wide slider gives 0.25, and
		/// presses left or right of it clip to 0 or 1. A slider under 1 pixel wide, such as before
		/// layout, returns early, avoiding division by zero.
		/// </summary>
		private void Window_PreviewMouseLeftButtonDown(object e, MouseButtonEventArgs i) {
			if(positionSlider.ActualWidth < 1) {
				return;
			}
			Point posn = i.GetPosition(positionSlider);
			viewModel.SeekPercentage = MathUtils.ClipToRange(posn.X / positionSlider.ActualWidth, 0, 1);
		}

		private void positionSlider_MouseEnter(object e, MouseEventArgs i) {
			VisualStateManager.GoToElementState(LayoutRoot, this.seekHoveredState.Name, true);
		}

		private void positionSlider_MouseLeave(object e, MouseEventArgs i) {
			VisualStateManager.GoToElementState(LayoutRoot, this.seekNormalState.Name, true);
		}

		/// <summary>
		/// Moving with the left button down, outside the playlist, devices and volume areas, drags
		/// the window. DragMove is deferred through UIAction.DoAsync; if the button is released by
		/// then, DragMove throws InvalidOperationException, which is swallowed.
		/// </summary>
		private void Window_PreviewMouseMove(object e, MouseEventArgs i) {
			if(playlistArea.IsMouseOver) {
				return;
			}
			if(devicesArea.IsMouseOver) {
				return;
			}
			if(volumeSliderArea.IsMouseOver) {
				return;
			}

			if (i.LeftButton == MouseButtonState.Pressed) {
				UIAction.DoAsync(() => {
					try {
						Application.Current.MainWindow.DragMove();
					} catch(InvalidOperationException) {
					}
				});
			}
		}

		private void volumeUpButton_MouseDown(object e, MouseButtonEventArgs i) {
			if(viewModel != null) {
				viewModel.ToggleMute();
			}
		}

		private void copyPaymentUrlButton_Click(object e, RoutedEventArgs i) {
			// Copies the shown text, then plays the confirmation storyboard without making it
			// controllable.
			var animation = (Storyboard) FindResource("PaymentUrlCopiedAnimation");
			Clipboard.SetText(paymentUrlText.Text);
			animation.Begin(this);
		}

		private void ConstantAspectRatioWindow_SizeChanged(object sender, SizeChangedEventArgs e) {
			// Below 460 device-independent pixels of height the compact layout state is used.
			if (ActualHeight < 460) {
				VisualStateManager.GoToElementState(LayoutRoot, this.smallWindowState.Name, true);
			} else {
				VisualStateManager.GoToElementState(LayoutRoot, this.largeWindowState.Name, true);
			}
		}

		/// <summary>
		/// Clicking the icon while holding left Ctrl and left Alt opens the statistics window.
		/// </summary>
		private void appIcon_MouseDown(object sender, MouseButtonEventArgs e) {
			if(Keyboard.IsKeyDown(Key.LeftCtrl)) {
				if(Keyboard.IsKeyDown(Key.LeftCtrl)) {
					if(Keyboard.IsKeyDown(Key.LeftAlt)) {
						StatisticsCollector.ShowWindow();	
					}
				}
			}
		}

		void ClearTopmost() {
			Topmost = false;
		}
	}
}
