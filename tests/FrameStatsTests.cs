/*
 * The frame-time rules that the row's frame columns rest on: the 1% low on its two paths, and the
 * deltas that are dropped.
 */
using Xunit;

namespace MycopunkMissionLog.Tests
{
    public class FrameStatsTests
    {
        [Fact]
        public void OnePercentLow_TakesTheNeedthSlowestExactFrame_WhenEnoughAreOver250Ms()
        {
            var stats = new FrameStats();
            for (int i = 0; i < 196; i++) stats.Add(10f);
            stats.Add(300f);
            stats.Add(600f);
            stats.Add(400f);
            stats.Add(500f);

            // 200 frames need the 2nd slowest: 500 ms.
            Assert.Equal(2f, stats.OnePercentLowFps, 3);
        }

        [Fact]
        public void OnePercentLow_CountsExactFramesFirst_ThenBucketsFromTheSlowest()
        {
            var stats = new FrameStats();
            for (int i = 0; i < 297; i++) stats.Add(10f);
            stats.Add(260f);
            stats.Add(33.4f);
            stats.Add(33.4f);

            // 300 frames need 3: the 260 ms frame and both in bucket 133, whose upper edge is 33.5 ms.
            Assert.Equal(1000f / 33.5f, stats.OnePercentLowFps, 3);
        }

        [Fact]
        public void Add_DropsZeroNegativeNaNAndInfiniteFrames()
        {
            var stats = new FrameStats();
            stats.Add(0f);
            stats.Add(-5f);
            stats.Add(float.NaN);
            stats.Add(float.PositiveInfinity);
            Assert.Equal(0, stats.Frames);
            Assert.Equal(0f, stats.AverageFps);

            stats.Add(20f);
            Assert.Equal(1, stats.Frames);
            Assert.Equal(50f, stats.AverageFps, 3);
        }
    }
}
