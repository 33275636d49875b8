/*
 * Checks the real generator over 30 seconds: more than two waits, each longer than the one before,
 * summing within the total, and none at all for a zero total.
 */
using Xunit;

namespace NationalInstruments.Skyline.WebSocketUtilities.Tests
{
    public class DurationGeneratorTests
    {
        [Fact]
        public void WaitsGrowCarryJitterAndStayWithinTheTotal()
        {
            var generator = new DurationGenerator();
            var total = TimeSpan.FromSeconds(30);

            var waits = generator.GetProgressiveIncreasingDurationsWithJitter(total).ToArray();

            Assert.True(waits.Length > 2);
            Assert.All(waits.Zip(waits.Skip(1)), pair => Assert.True(pair.Second > pair.First));
            Assert.True(waits.Aggregate(TimeSpan.Zero, (sum, wait) => sum + wait) <= total);
            // The random jitter makes two calls' first waits differ, unless both draws happen to
            // match.
            Assert.NotEqual(waits.Take(2), generator.GetProgressiveIncreasingDurationsWithJitter(total).Take(2));
            Assert.Empty(generator.GetProgressiveIncreasingDurationsWithJitter(TimeSpan.Zero));
        }
    }
}
