using ValmeTec.Chunking;
using ValmeTec.Types;
using ValmeTec.Utils;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ValmeTec.Devices
{
	/// <summary>
	/// Offers playback controller support for the mock device
	/// </summary>
	public class MockPlaybackController : PlaybackControllerBase
	{
		private PlaybackDeviceType _deviceType;
		private MockDevice _device = null;

		/// <summary>
		/// Constructor
		/// </summary>
		public MockPlaybackController(ChunkManager chunkManager, PlaybackDeviceType deviceType, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
			: base(chunkManager, playbackDevice, mediaItem, playbackState)
		{
			this._deviceType = deviceType;
		}

		private MediaElement player
		{
			get
			{
				return _device.player;
			}
		}

		/// <summary>
		/// Starts playback at the specified position
		/// </summary>
		/// <param name="playbackPosition"></param>
		public override void Start(double playbackPosition)
		{
			base.Start(playbackPosition);

			UIAction.BeginInvoke(() =>
			{
				this._isMediaAtEnd = false;

				if (this._device == null)
				{
					this._device = new MockDevice(this._deviceType, this._playbackDevice);
					this._device.Closing += Device_Closing;
				}

				this._device.Show();		// Mock devices are based on window objects - they need to be shown to avoid the framework optimizing them out of memory
				this.player.BufferingStarted += PlayerBufferingStarted;
				this.player.MediaOpened += PlayerMediaOpened;
				this.player.MediaEnded += PlayerMediaEnded;

				this.player.Source = this._mediaItem.FileUri;
				this.player.Play();

				// The duration is known once the media has opened: seek then.
				RoutedEventHandler seekWhenOpened = null;
				seekWhenOpened = (sender, e) =>
				{
					this.player.MediaOpened -= seekWhenOpened;
					if (playbackPosition > 0)
					{
						if (this.player.NaturalDuration.HasTimeSpan)
						{
							var naturalDuration = this.player.NaturalDuration.TimeSpan;
							var seekTotalSeconds = naturalDuration.TotalSeconds;

							this.player.Position = TimeSpan.FromSeconds(playbackPosition * seekTotalSeconds);
						}
					}
				};
				this.player.MediaOpened += seekWhenOpened;
			});
		}

		private void PlayerBufferingStarted(object sender, RoutedEventArgs e)
		{
			// Update state
			this.updatePlaybackState(PlaybackState.Preparing);
		}

		private void PlayerMediaOpened(object sender, RoutedEventArgs e)
		{
			// Update state
			this.updatePlaybackState(PlaybackState.Playing);
		}

		private void PlayerMediaEnded(object sender, RoutedEventArgs e)
		{
			// Update state
			this.updatePlaybackState(PlaybackState.Finished);
			this.firePlaybackFinished();
		}

		private void Device_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			UIAction.BeginInvoke(this.fireMyDeviceDisappeared);
		}

		/// <summary>
		/// Stop playback
		/// </summary>
		public override void Stop()
		{
			UIAction.BeginInvoke(() =>
			{
				// Turn off events
				this.player.BufferingStarted -= this.PlayerBufferingStarted;
				this.player.MediaOpened -= this.PlayerMediaOpened;
				this.player.MediaEnded -= this.PlayerMediaEnded;

				// Stop the player
				this.player.Stop();
				this.player.Source = null;

				// Close the window and let it be garbage collected
				this._device.Close();
				this._device = null;

				// Update state
				this.updatePlaybackState(PlaybackState.Queued);
			});			
		}

		/// <summary>
		/// Pause playback
		/// </summary>
		public override void Pause()
		{
			UIAction.BeginInvoke(() =>
			{
				if (this.player.CanPause)
				{
					this.player.Pause();

					// Update state
					this.updatePlaybackState(PlaybackState.Paused);
				}
			});
		}

		/// <summary>
		/// Resume playback if paused
		/// </summary>
		public override void Resume()
		{
			UIAction.BeginInvoke(() =>
			{
				// Try and play again
				this.player.Play();

				// Update state
				this.updatePlaybackState(PlaybackState.Playing);
			});
		}

		/// <summary>
		/// Indicates whether playback supports seeking to a specified position
		/// </summary>
		public override bool CanSeek
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Seek to a specified position
		/// </summary>
		/// <param name="playPosition"></param>
		public override void SeekToPosition(TimeSpan playPosition)
		{
			this.player.Position = playPosition;
		}

		/// <summary>
		/// Indicates whether this playback controller is capable of proceeding to another media file within the same controller
		/// </summary>
		public override bool CanProceedToNextFile
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Proceeds to the next media file, keeping the controller alive
		/// </summary>
		public override void ProceedToNextFile(MediaItem nextFile)
		{
		}

		/// <summary>
		/// Dispose of this instance
		/// </summary>
		public override void Dispose()
		{
		}

		/// <summary>
		/// Indicates whether this controller supports volume setting
		/// </summary>
		public override bool SupportsVolumeSetting
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Current volume between 0 and 1
		/// </summary>
		public override double CurrentVolume
		{
			get
			{
				return 1;
			}
			set
			{
			}
		}
	}
}
