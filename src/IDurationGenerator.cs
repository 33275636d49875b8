using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.WebSocketUtilities
{
    /// <summary>
    /// Supplies the waits between connect attempts, so that tests can fix them.
    /// </summary>
    public interface IDurationGenerator
    {
        IEnumerable<TimeSpan> GetProgressiveIncreasingDurationsWithJitter(TimeSpan totalDuration);
    }
}
