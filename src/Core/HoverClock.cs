using System;

namespace TimeControl.Core
{
    /// <summary>
    /// Arithmetic between the scaled and the unscaled clock.
    /// 
    /// The game counts a song's position with <i>time scale</i>, while the countdown
    /// and the HUD's clock run on the real one, so scaled and unscaled seconds of the
    /// same progress are different numbers.
    /// </summary>
    public static class HoverClock
    {
        /// <summary>
        /// How far <paramref name="unscaledSeconds"/> runs beyond
        /// <paramref name="scaledSeconds"/>; never negative.
        /// </summary>
        public static float TopUp(float scaledSeconds, float unscaledSeconds) =>
            MathF.Max(0, unscaledSeconds - scaledSeconds);
    }
}
