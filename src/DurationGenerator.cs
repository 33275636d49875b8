using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.WebSocketUtilities
{
    /// <summary>
    /// Doubles each wait, starting at 100 ms, and adds up to a quarter of random jitter; the
    /// jitter never reaches the next doubling, so every wait is longer than the one before.
    /// </summary>
    public class DurationGenerator : IDurationGenerator
    {
        private static readonly TimeSpan InitialDuration = TimeSpan.FromMilliseconds(100);
        private const double MaximumJitter = 0.25;
        private readonly Random _random = new Random();

        /// <summary>
        /// Stops before the wait that would take the sum past the total, so a total shorter than
        /// the first wait gives none.
        /// </summary>
        public IEnumerable<TimeSpan> GetProgressiveIncreasingDurationsWithJitter(TimeSpan totalDuration)
        {
            var durations = new List<TimeSpan>();
            var sum = TimeSpan.Zero;
            for (var baseDuration = InitialDuration; ; baseDuration += baseDuration)
            {
                var duration = TimeSpan.FromTicks(
                    (long) (baseDuration.Ticks * (1 + MaximumJitter * _random.NextDouble())));
                if (sum + duration > totalDuration)
                {
                    return durations;
                }

                durations.Add(duration);
                sum += duration;
            }
        }
    }
}
