using System;
using System.Data;
using System.Windows.Forms;
using Charting;

namespace RBM
{
    /// <summary>
    /// The WinForms chart of a chart window: it hands its manager's plots to the chart control.
    /// The retention limits are kept by the manager, which must be set first.
    /// </summary>
    public class StatChart : UserControl
    {
        internal UltraChart ultraChart;
        private ChartManager _manager;

        public StatChart()
        {
            ultraChart = new UltraChart();
            ultraChart.Dock = DockStyle.Fill;
            Controls.Add(ultraChart);
        }

        public ChartManager Manager
        {
            get { return _manager; }
            set
            {
                _manager = value;
                if (value != null)
                {
                    value.StatChart = this;
                }
            }
        }

        public TimeSpan MaxAge
        {
            get { return _manager.MaxAge; }
            set { _manager.MaxAge = value; }
        }

        public int MaxPoints
        {
            get { return _manager.MaxPoints; }
            set { _manager.MaxPoints = value; }
        }

        /// <summary>
        /// The top of the value axis: the interface speed in bits per second.
        /// </summary>
        public double MaxValue { get; set; }

        public void Initialize()
        {
            UpdateChart();
        }

        public void UpdateChart()
        {
            DataTable data = new DataTable();
            data.Columns.Add("Plot", typeof(string));
            data.Columns.Add("Time", typeof(DateTime));
            data.Columns.Add("Value", typeof(double));
            foreach (ChartPlot plot in _manager.Plots)
            {
                foreach (ChartPoint point in plot.Points)
                {
                    data.Rows.Add(plot.Name, point.Time, point.Value);
                }
            }
            ultraChart.DataSource = data;
            ultraChart.AxisMaximum = MaxValue;
            ultraChart.Invalidate();
        }
    }
}
