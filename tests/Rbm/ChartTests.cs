/*
 * Checks how ChartManager keeps plot points when a point count or an age limit is set. Chart
 * builds two data plots and one threshold plot, which is marked by the true last argument of
 * AddPlot. The threshold plot gets three points stamped an hour ago, and both tests expect those
 * three to survive every limit.
 */
using System;
using System.Linq;
using RBM;
using Xunit;

namespace Tests.Rbm
{
    public class ChartTests
    {
        /// <summary>
        /// The plots of a chart window: traffic in and out, and the threshold bands.
        /// </summary>
        static ChartManager Chart()
        {
            var manager = new ChartManager();
            manager.AddPlot("Traffic In", "Traffic In", "bps", false);
            manager.AddPlot("Traffic Out", "Traffic Out", "bps", false);
            manager.AddPlot("Threshold", "Threshold", "%", true);
            foreach (double band in new[] { 70.0, 20.0, 10.0 })
            {
                manager.InsertData("Threshold", DateTime.Now.AddHours(-1), band);
            }
            return manager;
        }

        [Fact]
        public void DataPlotsShareThePointBudgetAndKeepTheirGaps()
        {
            ChartManager manager = Chart();
            // Four points shared by the two data plots leaves two for each. Of the values 0 to 4
            // inserted below, only 3 and 4 should remain.
            manager.MaxPoints = 2 * 2;
            DateTime start = DateTime.Now;
            for (int i = 0; i < 5; i++)
            {
                manager.InsertData("Traffic In", start.AddSeconds(i), i);
                // Empty data still adds a point, with a NaN value and the given time. This keeps
                // the gaps in Traffic Out while it is trimmed like Traffic In.
                manager.InsertEmptyData("Traffic Out", start.AddSeconds(i));
            }

            Assert.Equal(new[] { 3.0, 4.0 }, manager.Plots[0].Points.Select(p => p.Value));
            Assert.Equal(start.AddSeconds(4), manager.Plots[1].Points.Last().Time);
            Assert.All(manager.Plots[1].Points, p => Assert.True(double.IsNaN(p.Value)));
            Assert.Equal(new[] { 70.0, 20.0, 10.0 }, manager.Plots[2].Points.Select(p => p.Value));
        }

        [Fact]
        public void AgeLimitDropsOldPointsWhenRetentionIsUpdated()
        {
            ChartManager manager = Chart();
            manager.InsertData("Traffic In", DateTime.Now.AddMinutes(-5), 1);
            manager.InsertData("Traffic In", DateTime.Now, 2);

            // Setting MaxAge alone removes nothing, as the next assert shows. The five-minute-old
            // point goes only when UpdateDataRetention runs.
            manager.MaxAge = TimeSpan.FromMinutes(2);
            Assert.Equal(2, manager.Plots[0].Points.Count);
            manager.UpdateDataRetention();

            Assert.Equal(2.0, manager.Plots[0].Points.Single().Value);
            // With an age limit in force, the test expects the point limit to read 0.
            Assert.Equal(0, manager.MaxPoints);
            // The threshold points are an hour old, far past the two-minute limit, yet all three
            // stay.
            Assert.Equal(3, manager.Plots[2].Points.Count);
        }
    }
}
