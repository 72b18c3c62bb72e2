/*
 * One playlist entry as the playlist view shows it: the media item, its place in the playlist,
 * and the commands of the main view model that play or remove it.
 */
using System.IO;
using GalaSoft.MvvmLight.Command;
using ValmeTec.Dragging;
using ValmeTec.Types;

namespace ValmeTec.ViewModel
{
    public class MediaItemViewModel : ViewModelBase
    {
        private readonly MainViewModel _playlist;
        private int _playlistIndex;

        public MediaItemViewModel(MediaItem mediaItem, int playlistIndex, MainViewModel playlist)
        {
            MediaItem = mediaItem;
            _playlistIndex = playlistIndex;
            _playlist = playlist;
        }

        public MediaItem MediaItem { get; }

        public string FileName => Path.GetFileName(MediaItem.FileUri.LocalPath);

        public int PlaylistIndex
        {
            get { return _playlistIndex; }
            set { Set(nameof(PlaylistIndex), ref _playlistIndex, value); }
        }

        public IDragDropHandler DragDropHandler => _playlist;

        public RelayCommand<MediaItemViewModel> StartMediaItemCommand => _playlist.StartMediaItemCommand;

        public RelayCommand<MediaItemViewModel> RemoveMediaItemCommand => _playlist.RemoveMediaItemCommand;
    }
}
