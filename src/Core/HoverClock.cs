using System;

namespace TimeControl.Core
{
    /// <summary>
    /// Arithmetic between the scaled and the unscaled clock.
    /// 
    /// The camera's hover-test timer counts with <i>time scale</i>, so it stands still
    /// while paused; TopUp gives the real time it missed.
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
