using System;
using System.Collections.Generic;
using System.Linq;

namespace RBM
{
    /// <summary>
    /// A point of a plot; a NaN value is a gap.
    /// </summary>
    public struct ChartPoint
    {
        public ChartPoint(DateTime time, double value)
        {
            Time = time;
            Value = value;
        }

        public DateTime Time;
        public double Value;
    }

    public class ChartPlot
    {
        public string Key;
        public string Name;
        public string Units;

        /// <summary>
        /// A threshold plot holds the stacked warning, critical and remaining bands in percent;
        /// retention leaves it alone.
        /// </summary>
        public bool IsThreshold;

        public readonly List<ChartPoint> Points = new List<ChartPoint>();
    }

    /// <summary>
    /// The data of one chart: plots by key, trimmed to the chart's MaxAge or MaxPoints.
    /// </summary>
    public class ChartManager
    {
        private readonly List<ChartPlot> _plots = new List<ChartPlot>();
        private TimeSpan _maxAge;
        private int _maxPoints;

        /// <summary>
        /// The chart that shows the plots; it is redrawn when they change.
        /// </summary>
        public StatChart StatChart { get; set; }

        public IList<ChartPlot> Plots
        {
            get { return _plots; }
        }

        /// <summary>
        /// Points older than this are dropped; zero keeps them. Setting it lifts MaxPoints.
        /// </summary>
        public TimeSpan MaxAge
        {
            get { return _maxAge; }
            set
            {
                _maxAge = value;
                _maxPoints = 0;
            }
        }

        /// <summary>
        /// The point budget that the data plots share equally; zero keeps all. Setting it lifts
        /// MaxAge.
        /// </summary>
        public int MaxPoints
        {
            get { return _maxPoints; }
            set
            {
                _maxPoints = value;
                _maxAge = TimeSpan.Zero;
            }
        }

        public void AddPlot(string key, string name, string units, bool isThreshold)
        {
            _plots.Add(new ChartPlot() { Key = key, Name = name, Units = units, IsThreshold = isThreshold });
            Redraw();
        }

        public bool HasPlot(string key)
        {
            return _plots.Any(p => p.Key == key);
        }

        public void RemovePlot(string key)
        {
            _plots.RemoveAll(p => p.Key == key);
            Redraw();
        }

        public void InsertData(string key, DateTime time, double value)
        {
            ChartPlot plot = _plots.First(p => p.Key == key);
            plot.Points.Add(new ChartPoint(time, value));
            Trim(plot);
            Redraw();
        }

        /// <summary>
        /// Adds a gap at that time.
        /// </summary>
        public void InsertEmptyData(string key, DateTime time)
        {
            InsertData(key, time, double.NaN);
        }

        /// <summary>
        /// Applies the current MaxAge or MaxPoints to the data already held.
        /// </summary>
        public void UpdateDataRetention()
        {
            foreach (ChartPlot plot in _plots)
            {
                Trim(plot);
            }
            Redraw();
        }

        private void Trim(ChartPlot plot)
        {
            if (plot.IsThreshold)
            {
                return;
            }
            if (_maxAge > TimeSpan.Zero)
            {
                DateTime oldest = DateTime.Now - _maxAge;
                plot.Points.RemoveAll(p => p.Time < oldest);
            }
            if (_maxPoints > 0)
            {
                int perPlot = Math.Max(1, _maxPoints / _plots.Count(p => !p.IsThreshold));
                if (plot.Points.Count > perPlot)
                {
                    plot.Points.RemoveRange(0, plot.Points.Count - perPlot);
                }
            }
        }

        private void Redraw()
        {
            if (StatChart != null)
            {
                StatChart.UpdateChart();
            }
        }
    }
}
