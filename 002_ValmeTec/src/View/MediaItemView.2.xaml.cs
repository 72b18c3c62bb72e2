/*
 * Shows one playlist entry bound to a MediaItemViewModel, lets entries be reordered by drag and
 * drop, and starts an entry when a press and release on it come close enough in time. The
 * ViewModel dependency property feeds both a private field and DataContext, and the
 * PropertyChanged subscription moves over on each change. A drag from the handle carries the view
 * model itself as data, and a drop on another entry asks that entry's DragDropHandler to move the
 * dragged index to the target index. Clicks are detected by recording the index and time on
 * preview mouse down and checking both on mouse up.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValmeTec.ViewModel;

namespace ValmeTec.View {
    public partial class MediaItemView : UserControl {
        /// <summary>
        /// Every change, from XAML, a binding or code, goes through OnViewModelPropertyChanged,
        /// which keeps the field, DataContext and the event subscription in step.
        /// </summary>
        public static DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(MediaItemViewModel), typeof(MediaItemView), new PropertyMetadata(OnViewModelPropertyChanged));

        public MediaItemView() {
            this.InitializeComponent();
        }

        public MediaItemViewModel ViewModel {
            get { return (MediaItemViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        private static void OnViewModelPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var view = d as MediaItemView;
            view.OnViewModelChanged(e.NewValue as MediaItemViewModel);
        }

        private MediaItemViewModel viewModel;

        /// <summary>
        /// Holds -1 when no view model was present at the last press; MouseUp compares it with the
        /// current index.
        /// </summary>
        private int clickPlaylistIndex = -1;
        private DateTime lastClickTimestamp;

        private void OnViewModelChanged(MediaItemViewModel viewModel) {
            // Unsubscribing before replacing means an old view model keeps no handler pointing at
            // this view; a null value clears DataContext.
            if (this.viewModel != null) {
                this.viewModel.PropertyChanged -= OnViewModelChanged;
            }

            this.viewModel = viewModel;
            DataContext = viewModel;

            if (this.viewModel != null) {
                this.viewModel.PropertyChanged += OnViewModelChanged;
            }
        }

        private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        private void dragHandle_MouseDown(object sender, MouseButtonEventArgs e) {
        }

        private void dragHandle_MouseMove(object sender, MouseEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed && viewModel != null) {
                // The payload is the view model, which DragOver and PreviewDrop look up by its
                // type.
                DragDrop.DoDragDrop(this, viewModel, DragDropEffects.Move);
            }
        }

        private void userControl_DragEnter(object sender, DragEventArgs e) {
        }

        private void userControl_DragOver(object sender, DragEventArgs e) {
            // Only MediaItemViewModel payloads get the move effect; marking the event handled
            // keeps parents from overriding it.
            e.Effects = e.Data.GetDataPresent(typeof(MediaItemViewModel)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void userControl_DragLeave(object sender, DragEventArgs e) {
        }

        private void userControl_PreviewDrop(object sender, DragEventArgs e) {
            // Dropped onto this entry: the dragged entry takes this entry's place.
            var dragged = e.Data.GetData(typeof(MediaItemViewModel)) as MediaItemViewModel;
            if (dragged != null && viewModel != null) {
                // Dragging the entry at index 5 onto the entry at index 2 calls HandleMoveIndex(5,
                // 2); other drops stay unhandled and keep routing.
                viewModel.DragDropHandler.HandleMoveIndex(dragged.PlaylistIndex, viewModel.PlaylistIndex);
                e.Handled = true;
            }
        }

        private MediaItemViewModel MediaItemViewModel() {
            return DataContext as MediaItemViewModel;
        }

        private void userControl_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            // If the entry's index changes between press and release, for example after a reorder,
            // MouseUp sees the mismatch and does nothing.
            clickPlaylistIndex = MediaItemViewModel() != null ? MediaItemViewModel().PlaylistIndex : -1;
            lastClickTimestamp = DateTime.UtcNow;
        }

        private void userControl_MouseUp(object sender, MouseButtonEventArgs e) {
            if (MediaItemViewModel() == null) { return; }
            if (clickPlaylistIndex != MediaItemViewModel().PlaylistIndex) { return; }
            // With a double-click time of 500 ms, a release 300 ms after the press starts the
            // entry and a release at 600 ms does not.
            if ((DateTime.UtcNow - lastClickTimestamp) >= TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime)) { return; }
            viewModel.StartMediaItemCommand.Execute(viewModel);
        }
    }
}
