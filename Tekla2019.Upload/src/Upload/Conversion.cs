/*
 * Converts Tekla model object colors for upload. It reads an object's visual representation color,
 * compares colors channel by channel within a tolerance, and packs a color into a DC3Writer.Int4
 * of byte channels plus a transparency integer. A failed color lookup yields null, which
 * ConvertToInt4 maps to DefaultColor.
 */
using System;
using NordeBex.ClientLib;
using Newtonsoft.Json;
using PluginCore.CrossPlatform;
using PluginCore.Logging;
using PluginCore.RPC;
using Tekla.Structures.Drawing;
using Tekla.Structures.DrawingInternal;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaShared.Common;
using TeklaShared.Common.Geometry;


namespace Tekla2019.Upload
{
    public class Conversion
    {
        /// <summary>
        /// Fallback used for a null color: mid-grey, with 127 in all four components.
        /// </summary>
        public static readonly DC3Writer.Int4 DefaultColor = new DC3Writer.Int4(127, 127, 127, 127);

        public static Color GetModelObjectColor(Tekla.Structures.Model.ModelObject part)
        {
            var currentColor = new Color();
            try
            {
                // Fills currentColor by reference; any exception is logged and turned into a null
                // result.
                ModelObjectVisualization.GetRepresentation(part, ref currentColor);
                return currentColor;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex.GetExceptionInfo(), ex);
                return null;
            }
        }

        public static bool CompareColors(Color c1, Color c2, double tolerance = 0.0)
        {
            if (c1 == null && c2 == null) return true;
            // Exactly one null color never matches; two nulls were treated as equal just above.
            if (c1 == null && c2 != null || c2 == null && c1 != null) return false;

            // Each channel passes when its absolute difference is at most tolerance, so with the
            // default 0.0 every channel must be exactly equal.
            bool redEqual = Math.Abs(c1.Red - c2.Red) <= tolerance;
            bool greenEqual = Math.Abs(c1.Green - c2.Green) <= tolerance;
            bool blueEqual = Math.Abs(c1.Blue - c2.Blue) <= tolerance;
            bool transparencyEqual = Math.Abs(c1.Transparency - c2.Transparency) <= tolerance;

            return redEqual && greenEqual && blueEqual && transparencyEqual;
        }

        private static byte ConvertRGBDoubleToRGBByte(double val)
        {
            // Scales a 0 to 1 channel to 0 to 255 using default round-half-to-even, so 0.5 gives
            // 127.5 and then 128; the sign of a negative input is dropped.
            return (byte)Math.Round(Math.Abs(val * 255));
        }

        private static int ConvertTransparency(double a)
        {
            // Maps transparency t to 100t minus 100, so 0.0 gives -100, 0.25 gives -75 and 1.0
            // gives 0.
            return (int)Math.Round((a * 100) - 100);
        }

        public static DC3Writer.Int4 ConvertToInt4(Color color)
        {
            if (color == null) return DefaultColor;
            var red = ConvertRGBDoubleToRGBByte(color.Red);
            var green = ConvertRGBDoubleToRGBByte(color.Green);
            var blue = ConvertRGBDoubleToRGBByte(color.Blue);
            var a = ConvertTransparency(color.Transparency);
            return new DC3Writer.Int4(red, green, blue, a);
        }
     
    }
}
