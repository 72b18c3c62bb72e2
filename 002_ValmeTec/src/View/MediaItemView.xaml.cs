/*
 * A user control for one playlist entry, driven by its ViewModel dependency property. Each new
 * value becomes the DataContext for the XAML bindings and is the object whose PropertyChanged
 * events the control listens to. A static callback forwards every change to the instance, which
 * unsubscribes from the previous view model before subscribing to the next. This keeps at most one
 * view model holding a handler from this control.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValmeTec.ViewModel;

namespace ValmeTec.View
{
    /// <summary>
    /// Interaction logic for MediaItemView.xaml
    /// </summary>
    public partial class MediaItemView : UserControl
    {
        /// <summary>
        /// Holds the last view model seen, so its handler can be unhooked later; update it only
        /// through SetViewModel.
        /// </summary>
        private MediaItemViewModel viewModel;

        public static DependencyProperty ViewModelProperty;

        static MediaItemView()
        {
            // The change callback lets both binding and direct assignment of ViewModel reach
            // SetViewModel. WPF skips the callback when an equal value is assigned again.
            ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(MediaItemViewModel), typeof(MediaItemView), new PropertyMetadata(new PropertyChangedCallback(OnViewModelChanged)));
        }

        public MediaItemView()
        {
            this.InitializeComponent();
        }

        public MediaItemViewModel ViewModel
        {
            get { return (MediaItemViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        int clickCount;
        DateTime lastClickTime;

        private MediaItemViewModel CurrentViewModel
        {
            get { return viewModel; }
        }

        private static void OnViewModelChanged(object d, DependencyPropertyChangedEventArgs e)
        {
            ((MediaItemView)d).SetViewModel((MediaItemViewModel)e.NewValue);
        }

        private void SetViewModel(MediaItemViewModel viewModel)
        {
            // DataContext is set even when the new value is null, which clears the bindings when
            // the view model is removed.
            DataContext = viewModel;
            if (this.viewModel != null)
            {
                this.viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            this.viewModel = viewModel;
            if (this.viewModel != null)
            {
                this.viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        private void OnMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
        }

        private void OnDragLeave(object sender, DragEventArgs e)
        {
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
        }

        private void OnItemMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnRemoveMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
