using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Timers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace ValmeTec.Utils {
	/// <summary>
	/// Window to display statistical information gathered by the StatisticCollector class.
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
	public partial class StatisticsWindow { 
		System.Timers.Timer updateReadoutTimer;

		#region Lifecycle

		public StatisticsWindow () {
			InitializeComponent();
			updateReadoutTimer = new System.Timers.Timer(1000) { AutoReset = false };
			updateReadoutTimer.Elapsed += updateReadoutTimer_Elapsed;
			pauseButton.Click += pauseButton_Click;
			unpauseButton.Click += unpauseButton_Click;
		}

		// Event handlers.

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		void updateReadoutTimer_Elapsed (object sender, ElapsedEventArgs e) {
			UIAction.DoAsync(UpdateReadout);
		}

		// Control Methods

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		void UpdateReadout () {
			statsReadoutText.Text = StatisticsCollector.GetStatisticsReadout();
			updateReadoutTimer.Start();
		}

		// Event Handlers

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		void statisticsWindow_Loaded (object sender, RoutedEventArgs e) {
			updateReadoutTimer.Start();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		void pauseButton_Click (object sender, RoutedEventArgs e) {
			updateReadoutTimer.Stop();
		}

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		void unpauseButton_Click (object sender, RoutedEventArgs e) {
			updateReadoutTimer.Start();
		}

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		void copyToClipboardButton_Click (object sender, RoutedEventArgs e) {
			Clipboard.SetText("==========================\r\nValmeTec Statistics\r\n==========================\r\n" + statsReadoutText.Text);
		}

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		void reesetStatsButton_Click (object sender, RoutedEventArgs e) {
			StatisticsCollector.ResetStatistics();
		}

		#endregion
	}
}
