/*
 * Keeps a rolling history of numeric samples by name and reports, for each name, the current
 * value, average, minimum, maximum and count, either as a result object or as one text line per
 * name. It also manages a single window that shows that text. A shared lock guards the enabled
 * flag and the dictionary. Samples are dropped until Start is called, while queries and resets
 * work at any time. ShowWindow creates the window on first use and reuses it after that; a user
 * close is cancelled and replaced by a queued close that releases the window, so the next
 * ShowWindow builds a new one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

namespace ValmeTec.Utils {
	/// <summary>
	/// Collects averages, numbers, etc and can return a comprehensive readout of these values.
	/// Also optionally displays window with the readout, occasionally refreshed.
	/// All that having been used for the purpose of monitoring and troubleshooting performance issues.
	/// </summary>
	public static class StatisticsCollector { 

		/// <summary>
		/// Set only by Start, and nothing here sets it back to false, so once collection starts it
		/// stays on.
		/// </summary>
		private static bool statisticsEnabled = false;

		#region Locks

		static readonly object statisticsLock = new object();

		#endregion

		#region Statistic Stuff 

		/// <summary>
		/// Maps each name to its samples in arrival order, oldest first. A list is created only
		/// together with its first sample, so no stored list is empty.
		/// </summary>
		static readonly Dictionary<string, List<double>> statisticValues; 

		/// <summary>
		/// Ignores the value while collection is disabled. When the 101st value for a name arrives,
		/// RemoveAt(0) drops the oldest, so only the 100 newest remain.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		public static void AddStatistic (string statisticName, double latestValue) {
			lock (statisticsLock) {
				if (statisticsEnabled == false)
					return;
				if (statisticValues.ContainsKey(statisticName) == false)
					statisticValues[statisticName] = new List<double>();

				var values = statisticValues[statisticName];
				values.Add(latestValue);
                if (values.Count > 100)
                    values.RemoveAt(0);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		public static void ResetStatistics () {
			lock (statisticsLock) {
				statisticValues.Clear();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		public static void ResetStatistic (string statisticName) {
			lock (statisticsLock) {
				// Removing a name that is not present does nothing.
				while (statisticValues.ContainsKey(statisticName))
					statisticValues.Remove(statisticName);
			}
		}

		/// <summary>
		/// An unknown name gives a result with Count 0 and every number left at 0. Otherwise only
		/// the newest maximumSamples values are summarised: values 1,2,3,4 with maximumSamples 3
		/// give Current 4, Average 3, Minimum 2, Maximum 4 and Count 3. A list holds at most 100
		/// values, so a larger limit makes no difference. A limit of 0 or less leaves no samples,
		/// and Average then throws InvalidOperationException.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		public static StatisticsResult GetStatisticsResult (string statisticName, int maximumSamples = 1000) {
			lock (statisticsLock) {
				if (statisticValues.ContainsKey(statisticName) == false) {
					var blankResult = new StatisticsResult();
					blankResult.StatisticName = statisticName;
					blankResult.Count = 0;
					return blankResult;
				}

				var samples = statisticValues[statisticName].TakeLast(maximumSamples).ToList();

				var result = new StatisticsResult();
				result.StatisticName = statisticName;
				result.Current = samples.LastOrDefault();
				result.Average = samples.Average();
				result.Minimum = samples.Min();
				result.Maximum = samples.Max();
				result.Count = samples.Count();

				return result;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		public static string GetStatisticsReadout () {
			// Returns a fixed message instead of data until Start has run, even if the window is
			// open.
			lock (statisticsLock) {
				if (statisticsEnabled == false)
					return ("Statistics Disabled");

				var o = new StringBuilder();

				// Writes one line per name in the dictionary's enumeration order, with numbers
				// shown to at most three decimals.
				foreach (var statisticName in statisticValues.Keys) {
					o.Append(statisticName + "   ");

					var values = statisticValues[statisticName];
					// Last cannot fail here because no stored list is empty.
					o.AppendFormat("Now: {0:0.###}   ", values.Last());
					// A name with a single sample shows only its Now value, since the other
					// figures would repeat it.
					if (values.Count > 1) {
						o.AppendFormat("Avg: {0:0.###}   ", values.Average());
						o.AppendFormat("Min: {0:0.###}   ", values.Min());
						o.AppendFormat("Max: {0:0.###}   ", values.Max());
						o.AppendFormat("Count: {0}", values.Count());
					}

					o.AppendLine();
				}

				return (o.ToString());
			}		
		}
		
		#endregion

		#region Lifecycle

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		static StatisticsCollector () {
			statisticValues = new Dictionary<string, List<double>>();
		}

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		public static void Start () {
			lock (statisticsLock) {
				statisticsEnabled = true;
			}
		}
		#endregion

		#region Statistics Display

		static StatisticsWindow statisticsWindow = null;

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		public static void ShowWindow() {
			// The window lives in a static field, so repeated calls show the same window until it
			// is closed.
			if (statisticsWindow == null) {
				statisticsWindow = new StatisticsWindow();
				statisticsWindow.Closing += statisticsWindow_Closing;
			}

			statisticsWindow.Show();
		}

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		public static void statisticsWindow_Closing (object sender, CancelEventArgs e) {
			// Cancelling keeps the window open for now. The queued CloseStatisticsWindow then
			// unhooks this handler, closes the window and clears the field.
			e.Cancel = true;
			UIAction.DoAsync(CloseStatisticsWindow);
		}
		#endregion

		#region Shutdown

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		public static void Shutdown () {
			CloseStatisticsWindow();
		}

		[MethodImpl(MethodImplOptions.NoInlining)] // Make good on our promise for obfuscation.
		static void CloseStatisticsWindow () {
			// Unhooking before Close stops this handler from cancelling the close. Clearing the
			// field ends the loop after one pass and lets ShowWindow build a fresh window.
			while (statisticsWindow != null) {
				statisticsWindow.Closing -= statisticsWindow_Closing;
				statisticsWindow.Close();
				statisticsWindow = null;
			}
		}
		#endregion
	}

	#region StatisticsResult Class

	/// <summary>
	/// A snapshot filled in by GetStatisticsResult at the time of the call; samples added later do
	/// not change it.
	/// </summary>
	public class StatisticsResult {
		private string statisticName;
		private double current;
		private int count;
		private double average;
		private double minimum;
		private double maximum;

		public string StatisticName { 
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return statisticName; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { statisticName = value; } 
		}
		public double Current {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return current; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { current = value; }
		}
		public int Count {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return count; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { count = value; }
		}
		public double Average { 
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return average; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { average = value; }
		}
		public double Minimum {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return minimum; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { minimum = value; }
		}
		public double Maximum {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return maximum; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { maximum = value; } 
		}
	}

	#endregion
}
