using System.Windows.Controls;
using System.Windows.Forms.Integration;
using ZedGraph;
using Color = System.Drawing.Color;

namespace MuseV3Viewer
{
    /// <summary>
    /// A ZedGraph chart of one sensor, one curve an axis, whose X axis is the rolling window of
    /// samples that BLENode trims each curve to.
    /// </summary>
    public class GraphControl : UserControl
    {
        public ZedGraphControl chartControl_ = new ZedGraphControl();

        private static readonly Color[] CURVE_COLORS = { Color.Red, Color.Green, Color.Blue, Color.Orange };
        private string curves_ = "";

        public GraphControl()
        {
            chartControl_.GraphPane.XAxis.Title.Text = "Sample";
            chartControl_.GraphPane.XAxis.Scale.Min = 0;
            chartControl_.GraphPane.XAxis.Scale.Max = 200;
            Content = new WindowsFormsHost() { Child = chartControl_ };
        }

        public string Title
        {
            get { return chartControl_.GraphPane.Title.Text; }
            set { chartControl_.GraphPane.Title.Text = value; }
        }

        /// <summary>
        /// Curve names separated by spaces, such as "X Y Z"; one curve is made for each.
        /// </summary>
        public string Curves
        {
            get { return curves_; }
            set
            {
                curves_ = value;
                chartControl_.GraphPane.CurveList.Clear();
                string[] names = value.Split(' ');
                for (int i = 0; i < names.Length; i++)
                    chartControl_.GraphPane.AddCurve(names[i], new PointPairList(), CURVE_COLORS[i % CURVE_COLORS.Length], SymbolType.None);
            }
        }

        /// <summary>
        /// Adds values[i] to curve i at X = index + 1 and redraws.
        /// </summary>
        public void PlotData(int index, float[] values)
        {
            for (int i = 0; i < chartControl_.GraphPane.CurveList.Count; i++)
                chartControl_.GraphPane.CurveList[i].AddPoint(index + 1, values[i]);
            chartControl_.Invalidate();
        }
    }
}
