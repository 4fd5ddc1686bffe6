/*
 * Plain inputs for a chart: ChartSeries holds a named, coloured set of values, and ChartLine holds
 * a labelled reference value.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace LanmeLio.Kit
{
    internal sealed class ChartSeries
    {
        /// <summary>
        /// Values are copied with ToArray, so later changes to the caller's list do not reach the
        /// series, and null becomes an empty array.
        /// </summary>
        public ChartSeries(string name, Color color, IList<double> values) { Name = name; Color = color; Values = values == null ? new double[0] : values.ToArray(); }
        public string Name { get; private set; }
        public Color Color { get; private set; }
        public double[] Values { get; private set; }
    }

    // A reference line drawn across a chart at a fixed value.
    internal sealed class ChartLine
    {
        public ChartLine(double value, string label, Color color) { Value = value; Label = label; Color = color; }
        public double Value { get; private set; }
        public string Label { get; private set; }
        public Color Color { get; private set; }
    }
}
