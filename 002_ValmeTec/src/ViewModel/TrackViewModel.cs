/*
 * Wraps one TrackModel for display, deriving an icon path, a numbered label and a selection flag
 * from its TrackType and Number. ViewModelBase resolves to the one in ValmeTec.ViewModel, not the
 * MvvmLight import, so notices also reach dependent properties.
 */
using System;
using GalaSoft.MvvmLight;
using ValmeTec.Types;
using ValmeTec.Utilities;

namespace ValmeTec.ViewModel
{
    public class TrackViewModel : ViewModelBase
    {
        private readonly MainViewModel model;
        private readonly TrackModel track;
        private readonly RelayCommand<TrackViewModel> selectTrackCommand;

        public TrackViewModel(MainViewModel model, TrackModel trackModel,
            RelayCommand<TrackViewModel> selectTrackCommand)
        {
            // Only model and trackModel are checked; a null selectTrackCommand is stored and
            // returned as is.
            if (model == null)
                throw new ArgumentNullException("model");
            if (trackModel == null)
                throw new ArgumentNullException("trackModel");
            
            this.model = model;
            this.track = trackModel;
            this.selectTrackCommand = selectTrackCommand;
        }

        public TrackModel Track { get { return track; } }

        public TrackType TrackType { get { return track.TrackType; } }

        public RelayCommand<TrackViewModel> SelectTrackCommand
        {
            get { return selectTrackCommand; }
        }

        public bool IsTrackSelected
        {
            get
            {
                // The flag is read from model.Player on every access and is true whenever a player
                // exists, for text and other tracks alike.
                if (track.TrackType == TrackType.Text)
                    return (model.Player != null );
                return (model.Player != null );
            }
        }

        public string TrackIcon
        {
            get
            {
                if (track.TrackType == TrackType.Video)
                    return "/Resources/Images/film.png";
				if (track.TrackType == TrackType.Audio)
                    return "/Resources/Images/music.png";
				if (track.TrackType == TrackType.Text)
                    return "/Resources/Images/subtitles.png";

			    // Track types other than Video, Audio and Text give no icon.
			    return null;
            }
        }
        public string TrackDescription
        {
            get
            {
				// N0 formats with no decimals and culture group separators, so a Number of 1234
				// under en-US gives "Video 1,234".
				if (track.TrackType == TrackType.Video)
                    return "Video " + string.Format("{0:N0}",track.Number);
				if (track.TrackType == TrackType.Audio)
                    return "Audio " + string.Format("{0:N0}",track.Number);
				if (track.TrackType == TrackType.Text)
                    return "SubTitle " + string.Format("{0:N0}",track.Number);

			    return null;
            }
        }

        /// <summary>
        /// IsTrackSelected has no setter, so callers must call this when the selection or player
        /// changes.
        /// </summary>
        public void NotifySelectedTrackChanged()
        {
            RaisePropertyChanged("IsTrackSelected");
        }
    }
}
