/*
 * The user's playback preferences for this run.
 */
namespace ValmeTec.Logic
{
    public static class UserPreferences
    {
        /// <summary>
        /// When on, moving past either end of the playlist wraps to the other end. Off by default.
        /// </summary>
        public static bool LoopMode { get; set; }
    }
}
