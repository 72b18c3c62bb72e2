/*
 * Stand-in for the Vlc.DotNet VLC player control (a renderer, not rebuilt here). It holds the
 * members the program calls and keeps their state, and raises Buffering, Playing and Paused as the
 * player does when it is told to play or pause: afterwards, on another thread. It decodes and
 * shows nothing, so it never reaches the end of a medium (EndReached) by itself. Built twice: with its WPF base for the program, and
 * without it (NO_WPF) for the tests under Mono, which has no WPF.
 */
using System;
using System.Threading.Tasks;
using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Medias;

namespace Vlc.DotNet.Core
{
    public class VlcEventArgs<T> : EventArgs
    {
        public VlcEventArgs(T data) { Data = data; }
        public T Data { get; }
    }

    public delegate void VlcEventHandler<TSender, TArgs>(TSender sender, VlcEventArgs<TArgs> e);

    public enum VlcLogVerbosities { None, Standard, Warnings, Debug }

    public class VlcLogOptions
    {
        public bool ShowLoggerConsole { get; set; }
        public VlcLogVerbosities Verbosity { get; set; }
    }

    public class VlcStartupOptions
    {
        public bool IgnoreConfig { get; set; }
        public VlcLogOptions LogOptions { get; } = new VlcLogOptions();
        public void AddOption(string option) { }
    }

    public static class VlcContext
    {
        public static string LibVlcDllsPath { get; set; }
        public static string LibVlcPluginsPath { get; set; }
        public static VlcStartupOptions StartupOptions { get; } = new VlcStartupOptions();
        public static void Initialize() { }
        public static void CloseAll() { }
    }
}

namespace Vlc.DotNet.Core.Medias
{
    public class PathMedia
    {
        public PathMedia(string path) { Path = path; }
        public string Path { get; }
    }
}

namespace Vlc.DotNet.Wpf
{
    public class VideoProperties
    {
        public System.Windows.Size Size { get; set; }
    }

#if NO_WPF
    public class VlcControl
#else
    public class VlcControl : System.Windows.Controls.UserControl
#endif
    {
        PathMedia media;

        public event VlcEventHandler<VlcControl, float> Buffering;
        public event VlcEventHandler<VlcControl, EventArgs> Playing;
        public event VlcEventHandler<VlcControl, EventArgs> Paused;
        public event VlcEventHandler<VlcControl, EventArgs> EndReached;

        public PathMedia Media
        {
            get { return media; }
            set { media = value; Position = 0; }
        }

        public bool IsSeekable => media != null;
        public float Position { get; set; }
        public TimeSpan Duration { get; set; }
        public VideoProperties VideoProperties { get; } = new VideoProperties();
#if !NO_WPF
        public System.Windows.Media.Brush VideoBrush { get; } = System.Windows.Media.Brushes.Black;
#endif

        public void Play()
        {
            if (media == null)
                return;
            Task.Run(() =>
            {
                Buffering?.Invoke(this, new VlcEventArgs<float>(100));
                Playing?.Invoke(this, new VlcEventArgs<EventArgs>(EventArgs.Empty));
            });
        }

        public void Pause()
        {
            Task.Run(() => Paused?.Invoke(this, new VlcEventArgs<EventArgs>(EventArgs.Empty)));
        }

        public void Stop()
        {
            Position = 0;
        }
    }
}
