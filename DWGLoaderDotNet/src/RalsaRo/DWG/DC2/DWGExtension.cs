/*
 * Converts an element's double-precision line points to floats relative to an offset; colors pass
 * straight through.
 */
using System.Collections.Generic;
using RalsaRo.Geometry2D;

namespace RalsaRo.DWG.DC2
{
    public static class DWGExtension
    {
        public static void AddLines(this DWGElement e, ref List<Float2> lines, ref List<int> colors,
            AABS aabs, Double2 offset)
        {
            var dLines = new List<Double2>();
            e.AddLines(ref dLines, ref colors, aabs);
            foreach (var p in dLines)
            {
                // Subtracting before the float cast keeps detail: 50000000.5 minus 50000000 gives
                // 0.5, while casting first loses it.
                lines.Add(new Float2((float)(p.X - offset.X), (float)(p.Y - offset.Y)));
            }
        }
    }
}
