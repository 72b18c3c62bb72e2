/*
 * Decides the next PlaybackState from the player's position, its network cache level and an
 * optional status text, given the state it was last in.
 */
using System;
using ValmeTec.Types;

namespace Calculation {
    internal class PlaybackStateCalculator {
        public static PlaybackState ResolvePlaybackState(TimeSpan currentTime, TimeSpan totalTime, float networkCache,
            PlaybackState currentState, string vlcOutput = null) {
            if (currentState == PlaybackState.Playing || currentState == PlaybackState.Paused) {
                // While playing or paused, a position under 0.1 ms leaves the state as it was.
                if (currentTime.TotalMilliseconds < 0.1) {
                    return currentState;
                }

                if (networkCache < 0.001 || vlcOutput == "PAUSED") {
                    return PlaybackState.Paused;
                }

                if (totalTime.TotalMilliseconds >= currentTime.TotalMilliseconds) {
                    return PlaybackState.Finished;
                }

                return PlaybackState.Playing;
            }

            // From any other state, playback counts as started only once the position is past
            // zero, the cache is at least 1 and the status is not "PAUSED"; otherwise it stays
            // Preparing.
            if (currentTime.TotalMilliseconds > 0 && networkCache >= 1 && vlcOutput != "PAUSED") {
                return PlaybackState.Playing;
            }

            return PlaybackState.Preparing;
        }
    }
}
