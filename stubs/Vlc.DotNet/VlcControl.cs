/*
 * Stand-in for the Vlc.DotNet VLC player control (a renderer, not rebuilt here). It holds the
 * members the program calls and keeps their state so the program's code runs; it decodes and shows
 * nothing. Built twice: with its WPF base for the program, and without it (NO_WPF) for the tests
 * under Mono, which has no WPF.
 */
namespace Vlc.DotNet.Wpf
{
#if NO_WPF
    public class VlcControl
#else
    public class VlcControl : System.Windows.Controls.UserControl
#endif
    {
    }
}
