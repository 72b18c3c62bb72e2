using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommonCore.Config;
using CommonCore.ExtensionMethods;
using CommonCore.Tasks.Platform.Windows;
using CommonCore.TransientTypes;
using CSCore.CoreAudioAPI;
using NuGet;
using ValmeTec.Logic;
using ValmeTec.ViewModel;
using Squirrel;
using Vlc.DotNet.Wpf;

using System.Windows.Controls;
using System.Windows.Media;
using ValmeTec.Types;

namespace ValmeTec
{
	public partial class App : Application
	{
		private MainController _mainController;
		private MainViewModel _mainViewModel;

		private MainWindow _window;

		private bool firstShow = true;

		private bool uacDenied;

		[DllImport("User32.dll")]
		private static extern IntPtr SetForegroundWindow(IntPtr wHandle);

		protected override void OnStartup(StartupEventArgs e)
		{
			AppDomain.CurrentDomain.UnhandledException += (a, c) =>
			{
				if (!Debugger.IsAttached)
				{
					File.WriteAllText("error.log", ((Exception) c.ExceptionObject).Message);

					MessageBox.Show("Error: " + ((Exception) c.ExceptionObject).Message);
				}
			};

			if (Process.GetProcessesByName("ValmeTec").Length > 1)
			{
				if (Debugger.IsAttached)
				{
					Console.WriteLine("=== DUPLICATE CAST PROCESS FOUND ===");
				}
				else
				{
					Shutdown();
					return;
				}
			}

#pragma warning disable CS0618 // On utilise volontairement cette méthode avec warning pour la nettoyer au besoin
			AppDomain.CurrentDomain.AppendPrivatePath(AppDomain.CurrentDomain.BaseDirectory + @"\lib");
#pragma warning restore CS0618 // Type ou membre obsolète

			UpdateManager updateManager = null;

			if (Debugger.IsAttached)
				Console.WriteLine("Checking for updates...");

			var upToDateEvent = new AutoResetEvent(false);

			try
			{
				updateManager =
					new UpdateManager(@"https://updates.example/valmetec/releases/latest/download", "ValmeTec",
						FileSystem.UserLocalAppExeFolder);
				{
					Task.FromResult(0).ContinueWith(t =>
					{
						try
						{
							updateManager.UpdateApp().Wait();

							updateManager.CreateShortcutForThisExe();

							if (Debugger.IsAttached)
								Console.WriteLine("Up to date!");
						}
						catch (Exception exception)
						{
							if (Debugger.IsAttached)
								Console.WriteLine("Update error: " + exception.Message);
						}
						finally
						{
							upToDateEvent.Set();
						}
					});
				}
			}
			catch (Exception exception)
			{
				if (Debugger.IsAttached)
					Console.WriteLine("Version parsing exception: " + exception.Message);
			}
			finally
			{
				upToDateEvent.WaitOne(10 * 1000);

				LoadMediaPlayer(updateManager?.CurrentlyInstalledVersion()?.Version);

				MainApp();
			}
		}

		private void LoadMediaPlayer(Version currentVersion)
		{
			var popPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"ValmeTec");
			var vlcPath = Path.Combine(popPath, "vlc");

			if (Debugger.IsAttached)
				Console.WriteLine("Downloading VLC media player");

			var downloadedVlc = false;

			using (var wc = new WebClient())
			{
				var retryVlc = true;

				while (retryVlc)
				{
					retryVlc = false;

					try
					{
						// shutdown VLC to unlock some files (can happen when user is upgrading)
						foreach (var p in Process.GetProcessesByName("vlc"))
						{
							p.Kill();
						}

						if (Directory.Exists(vlcPath))
							Directory.Delete(vlcPath, true);

						Directory.CreateDirectory(vlcPath);

						if (Debugger.IsAttached)
							Console.WriteLine("Downloading VLC from: " +
											  $"https://downloads.example/vlc-winvalmetec-package/releases/latest/download/vlc-{(Environment.Is64BitOperatingSystem ? "x64" : "x86")}.zip");

						wc.DownloadFile(
							new Uri(
								$"https://downloads.example/vlc-winvalmetec-package/releases/latest/download/vlc-{(Environment.Is64BitOperatingSystem ? "x64" : "x86")}.zip"),
							Path.Combine(popPath, $"vlc-{(Environment.Is64BitOperatingSystem ? "x64" : "x86")}.zip"));

						File.WriteAllText("vlc-arch.txt", (Environment.Is64BitOperatingSystem ? "x64" : "x86"));

						if (Debugger.IsAttached)
							Console.WriteLine("Extracting VLC");

						var zipPath = Path.Combine(popPath, $"vlc-{(Environment.Is64BitOperatingSystem ? "x64" : "x86")}.zip");

						FileSystem.UnpackNupkg(zipPath, vlcPath);

						File.Delete(zipPath);

						if (File.Exists(Path.Combine(popPath, "vlc-failed.txt")))
							File.Delete(Path.Combine(popPath, "vlc-failed.txt"));
					}
					catch (Exception e)
					{
						if (!File.Exists(Path.Combine(popPath, "vlc-failed.txt")))
							File.Create(Path.Combine(popPath, "vlc-failed.txt")).Close();

						if (e.HResult == -2146233040)
							retryVlc = true;
						else
							MessageBox.Show("Error while downloading VLC engine: " + e.Message);
					}
					finally
					{
						downloadedVlc = true;
					}
				}
			}

			if (downloadedVlc && Debugger.IsAttached)
				Console.WriteLine("Downloading VLC engine...");
			else if (!downloadedVlc)
				return;

			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				// We need only assemblies from VLC lib folder, deal with requestings from other assemblies
				var dllName = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");

				if (!File.Exists(dllName + ".dll"))
				{
					dllName = Path.Combine(vlcPath, dllName + ".dll");
				}
				else
				{
					dllName = Path.GetFullPath(dllName + ".dll");
				}

				if (!File.Exists(dllName))
					return null;

				var current = Assembly.LoadFile(dllName);

				return current;
			};

			try
			{
				AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(vlcPath, "libvlc/win" +
																					   (Environment.Is64BitOperatingSystem ? "-x64" : "-x86")));

				VlcControl.LibVlcDllsPath = Path.Combine(vlcPath, "libvlc/win" + (Environment.Is64BitOperatingSystem ? "-x64" : "-x86"));
				VlcControl.LibVlcPluginsPath = Path.Combine(vlcPath, "libvlc/win" + (Environment.Is64BitOperatingSystem ? "-x64" : "-x86"), "plugins");
			}
			catch (Exception e)
			{
				File.Create(Path.Combine(popPath, "vlc-failed.txt")).Close();

				if (Debugger.IsAttached)
					Console.WriteLine("Couldn't load VLC engine: " + e.StackTrace + Environment.NewLine +
							  "Message: " + e.Message);
				return;
			}

			var controlHolder = new Window
			{
				Visibility = Visibility.Hidden,
				Width = 1,
				Height = 1,
				WindowState = WindowState.Normal,
				ShowInTaskbar = false
			};

			Current.MainWindow = controlHolder;

			Task.Factory.StartNew(() =>
			{
				if (Debugger.IsAttached)
					Console.WriteLine("Trying to load VLC engine from: " + VlcControl.LibVlcDllsPath);

				var mediaPlayer = GetMediaPlayer();

				if (mediaPlayer == null)
				{
					if (Debugger.IsAttached)
						Console.WriteLine("The media player is null, it won't be loaded");
					return;
				}

				FileSystem.AddToStartup("ValmeTec");

				switch (ValmeTecSettings.Instance.PlaybackDeviceType)
				{
					case PlaybackDeviceType.VLC:
						{
							_mainController.ActiveMediaPlayer.Container =
								(FrameworkElement)controlHolder.Content;
							_mainController.ActiveMediaPlayer.MediaPlayer = mediaPlayer;
						}

						break;
					case PlaybackDeviceType.Chromecast:
						{
							_mainController.ActiveMediaPlayer.Container = _window;
							_mainController.ActiveMediaPlayer.MediaPlayer = null;
						}

						break;
				}

				_mainViewModel =
					new MainViewModel(_mainController, currentVersion)
					{
						ActiveMediaPlayerMode = _mainController.ActiveMediaPlayer.Mode
					};

				Current.MainWindow = _window;
			});
		}

		private VlcControl GetMediaPlayer()
		{
			_mainController.CheckVersion();

			try
			{
				return new VlcControl();
			}
			catch
			{
				File.Create("vlc-failed.txt").Close();

				throw;
			}
		}

		[DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
		}

		[STAThread]
		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public static void Main()
		{
			var app = new App();
			app.InitializeComponent();
			app.Run();
		}

		private void CheckUpdate(Version currentVersion)
		{
			if (Debugger.IsAttached) Console.WriteLine(currentVersion);
		}

		protected override void OnExit(ExitEventArgs e)
		{
			if (_window != null)
				FileSystem.DestroyStartup("ValmeTec");

			if (uacDenied)
			{
				Environment.Exit(-2147024894);
			}
			else
			{
				Environment.Exit(e.ApplicationExitCode);
			}
		}
	}
}
