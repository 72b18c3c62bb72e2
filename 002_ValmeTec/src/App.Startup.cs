/*
 * Starts and stops the WPF application. OnStartup hooks both unhandled-exception handlers, ends
 * this process if another copy is running, and lets Squirrel's install, update, uninstall and
 * first-run events act before anything else. The install, update and uninstall handlers only
 * change the shortcut and set shouldExitNow, which makes OnStartup shut down right after
 * HandleEvents; the first-run handler checks the firewall rule and marks the controller as a first
 * run. Otherwise it builds, in order, the controller, the device supports, the view model and the
 * window, then starts the controller and shows the window. OnExit shuts statistics down and stops
 * the controller if one was built.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Squirrel;

using Cove.Utils;
using ValmeTec.Devices;
using ValmeTec.Logic;
using ValmeTec.Types;
using ValmeTec.Utils;
using ValmeTec.ViewModel;


namespace ValmeTec
{
	public partial class App : Application
	{
		private MainController controller;
		private MainViewModel viewModel;
		private MainWindow window;
		/// <summary>
		/// Set by the install, update and uninstall handlers while HandleEvents runs, and read
		/// straight after it.
		/// </summary>
		private bool shouldExitNow;

		[DllImport ("User32.dll")]
		private static extern IntPtr SetForegroundWindow (IntPtr hWnd);

		protected override void OnStartup (StartupEventArgs e)
		{
			base.OnStartup (e);

			// Hooked first so that failures in the start-up steps below are logged too.
			DispatcherUnhandledException += DispatcherUnhandledExceptionHandler;
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

			// Runs before anything else is built, so a second copy brings the first to the front
			// and kills itself.
			ExitIfAlreadyRunning ();

			Devel.LogInfo ("Starting ValmeTec on .NET Framework {0}...", Environment.Version);

			// Captured by the first-run delegate, which runs before the controller exists, so the
			// flag waits here until it can be passed in.
			var isFirstRun = false;
			SquirrelAwareApp.HandleEvents (
				onInitialInstall: OnAppInstall,
				onAppUpdate: OnAppUpdate,
				onAppUninstall: OnAppUninstall,
				onFirstRun: delegate {
					try {
						Utilities.EnsureFirewallRuleIsPresent (Configuration.Instance.Port);
					} catch (Exception ex) {
						// Without the Windows firewall's COM objects the rule can't be checked.
						Devel.LogError (ex, "The firewall rule could not be checked.");
					}
					isFirstRun = true;
				}
			);
			if (shouldExitNow) {
				Devel.LogInfo ("App will now exit following configuration.");
				Shutdown ();
				return;
			}

			Devel.LogInfo ("Starting ValmeTec version {0}", Assembly.GetEntryAssembly ().GetName ().Version);

			DispatcherHelper.Initialize ();
			GalaSoft.MvvmLight.Threading.DispatcherHelper.Initialize ();

			controller = new MainController () {
				IsFirstRun = isFirstRun
			};
			// The lambda reads window when it is called, not now; window is only assigned below,
			// so it yields the player once the window exists.
			OnScreenDeviceSupport.Initialize (() => window.vlcPlayer);

			InitializeDevices ();
			viewModel = new MainViewModel (controller);
			window = new MainWindow (viewModel);

			MainWindow = window;
			controller.StartController ();
			MainWindow.Show ();
		}

		private void ExitIfAlreadyRunning ()
		{
			var pCurrent = Process.GetCurrentProcess ();
			// Looks under the process name with .vshost toggled as well: for ValmeTec it also
			// looks for ValmeTec.vshost, and for ValmeTec.vshost it also looks for ValmeTec.
			var name =
				pCurrent.ProcessName.Contains (".vshost") ?
					pCurrent.ProcessName.Replace (".vshost", "") :
					pCurrent.ProcessName + ".vshost";

			var processes = 
				Process.GetProcessesByName (pCurrent.ProcessName)
					.Union (Process.GetProcessesByName (name));
			
			var others = 
				processes
					.Where (p => p.Id != pCurrent.Id)
					.ToArray ();
			
			if (others.Any ()) {
				SetForegroundWindow (others[0].MainWindowHandle);
				// Kill ends this process at once, so OnStartup goes no further.
				pCurrent.Kill ();
			}
		}

		private void OnAppUpdate (Version version)
		{
			PerformUpdateInstall ();
		}

		private void OnAppInstall (Version version)
		{
			PerformInitialInstall ();
		}

		private void OnAppUninstall (Version version)
		{
			PerformUninstall ();
		}

		private void PerformUpdateInstall ()
		{
			Devel.LogInfo ("Handling app update...");
			Devel.LogInfo ("Adding app shortcut...");
			using (var updater = new UpdateManager (AppConstants.SoftwareUpdatesUri, AppConstants.AppName, FrameworkVersion.Net45)) {
				updater.CreateShortcutForThisExe ();
			}
			shouldExitNow = true;
		}

		private void PerformInitialInstall ()
		{
			Devel.LogInfo ("Handling initial installation...");
			Devel.LogInfo ("Adding app shortcut...");
			using (var updater = new UpdateManager (AppConstants.SoftwareUpdatesUri, AppConstants.AppName, FrameworkVersion.Net45)) {
				updater.CreateShortcutForThisExe ();
			}
			shouldExitNow = true;
		}

		private void PerformUninstall ()
		{
			Devel.LogInfo ("Handling uninstall...");
			Devel.LogInfo ("Removing app shortcut...");
			using (var updater = new UpdateManager (AppConstants.SoftwareUpdatesUri, AppConstants.AppName, FrameworkVersion.Net45)) {
				updater.RemoveShortcutForThisExe ();
			}
			shouldExitNow = true;
		}

		// Kept separate and not inlined so that the device support types, and the assemblies they
		// depend on, are only loaded when this method runs.
		[MethodImpl (MethodImplOptions.NoInlining)]
		private void InitializeDevices ()
		{
			// A support whose Initialize or registration throws is logged and left out, and the
			// rest still register.
			foreach (var support in DeviceSupport.KnownDeviceDetectors) {
				try {
					support.Initialize ();
					controller.RegisterDeviceSupport (support);
				} catch (Exception ex) {
					Devel.LogError (ex, "Device support for {0} could not start.", support.SupportedDeviceType);
				}
			}
		}

		protected override  void OnExit (ExitEventArgs e)
		{
			base.OnExit (e);
			StatisticsCollector.Shutdown ();
			// controller is null when start-up shut down early after an install event, and the
			// null check keeps OnExit from throwing then.
			controller?.StopController ();
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		private void DispatcherUnhandledExceptionHandler (object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			// TaskCanceledException is not logged; neither handler sets Handled, so each exception
			// still takes WPF's default path afterwards.
			if (!(e.Exception is TaskCanceledException)) {
				DumpUnhandledException (e.Exception);
			}
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		private void UnhandledExceptionHandler (object sender, UnhandledExceptionEventArgs e)
		{
			// ExceptionObject need not be an Exception; then as gives null and null is passed to
			// the log.
			DumpUnhandledException (e.ExceptionObject as Exception);
		}

		[MethodImpl (MethodImplOptions.NoInlining)]
		private static void DumpUnhandledException (Exception e)
		{
			Devel.LogError (e, "An unexpected exception was encountered");
		}
	}
}
