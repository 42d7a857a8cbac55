// Stand-in for the UltraChart control of a commercial WinForms chart renderer, which cannot be had
// here. It only holds what StatChart hands it and draws nothing.
using System.Windows.Forms;

namespace Charting
{
    public class UltraChart : Control
    {
        public UltraChart()
        {
            Tooltips = new ChartTooltips();
        }

        public ChartTooltips Tooltips { get; private set; }

        /// <summary>
        /// The points to draw, one row a point: Plot, Time, Value.
        /// </summary>
        public object DataSource { get; set; }

        /// <summary>
        /// The top of the value axis.
        /// </summary>
        public double AxisMaximum { get; set; }
    }

    public class ChartTooltips
    {
        /// <summary>
        /// The control that shows a tooltip; the stand-in shows none.
        /// </summary>
        public Control TooltipControl { get; set; }
    }
}
