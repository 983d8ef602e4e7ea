using UnityEngine;

namespace NetworkSync.Smoothing
{
    /// <summary>
    /// One unscaled timebase for smoothing: inside FixedUpdate the fixed unscaled time,
    /// elsewhere the unscaled time, so time scaling never affects sampling.
    /// </summary>
    internal static class SmoothTime
    {
        public static double Now
        {
            get
            {
                // Fixed time can lag the frame time, so Now may step backwards between calls.
                // Callers clamp negative differences.
                return Time.inFixedTimeStep ? Time.fixedUnscaledTimeAsDouble : Time.unscaledTimeAsDouble;
            }
        }
    }
}
