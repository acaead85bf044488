/*
 * Converts metric lengths, elevations, areas and kilometre values to imperial units and formats
 * them as display strings, with flags choosing metric or imperial output. Feet-and-inches text
 * comes from MeterDistanceToImperialFIEString, which the distance and elevation formatters reuse.
 */
using System;
using System.Globalization;

namespace RalsaRo.Util
{
    public class UnitConversions
    {
        static readonly string[] EightsToString = {"", "⅛", "¼", "⅜", "½", "⅝", "¾", "⅞", "" };
        static readonly double FeetToMeter = 0.3048;
        /// <summary>
        /// About 39.37 inches per metre.
        /// </summary>
        static readonly double MeterToInches = 12.0 / FeetToMeter;

        public static string MeterDistanceToImperialFIEString(double meters)
        {
            // Numbers are negative with proper rounding
            long EightsTotal = (long)Math.Round(8.0 * MeterToInches * Math.Abs(meters));
            // The absolute length is rounded to whole eighths of an inch, and that count is split
            // into feet, inches and eighths. Example: 1 m gives 8 × 39.37 ≈ 314.96, rounded to
            // 315. Then 315/96 = 3 feet, (315/8) % 12 = 3 inches and 315 % 8 = 3 eighths, so the
            // text is 3'-3⅜".
            long Feet = EightsTotal / (8 * 12);
            long Inches = (EightsTotal / 8) % 12;
            long Eights = EightsTotal % 8;

            // Eights is 0..7 here, and 0 maps to an empty string, so whole inches show no
            // fraction.
            string EightSymbol = EightsToString[Eights];

            return string.Format("{0}{1}'-{2}{3}\"", (meters < 0.0 ? "-" : ""), Feet, Inches, EightSymbol);
        }

        public static double KilometerDistanceToImperial(double kilometers)
        {
            // Divides by 1.609344 kilometres per mile, so 10 km gives about 6.214.
            return kilometers / 1.609344f;
        }
        
        public static String BoundingBoxKilometerToImperial(bool isMetric, double x, double y, string metricFormat = "F3")
        {
            if (isMetric)
                return x.ToString(metricFormat) + ", " + y.ToString(metricFormat) + " km";
            else
                return KilometerDistanceToImperial(x).ToString(metricFormat) + ", " + KilometerDistanceToImperial(y).ToString(metricFormat) + " mi";
        }

        public static string MeterElevationToImperialFIEString(double meters)
        {
            return MeterDistanceToImperialFIEString(meters);
        }

        public static String SqFeetStringFromSqMeters(double sqMeters, System.Globalization.CultureInfo culture)
        {
            // One square foot is 0.3048² = 0.09290304 m², so 1 m² yields 10.764 ft² after rounding
            // to three decimals.
            return string.Format("{0} ft²", Math.Round(sqMeters / (UnitConversions.FeetToMeter * UnitConversions.FeetToMeter), 3).ToString(culture));
        }

        public static string FormatDistance(bool isMetric, double distance, string metricFormat = "F2", bool lengthInMillimeter = false)
        {
            if (isMetric)
            {
                // The millimetre form ignores metricFormat and prints whole millimetres.
                if (lengthInMillimeter)
                    return (distance * 1000).ToString("F0") + " mm";
                return distance.ToString(metricFormat) + " m";
            }
            else
                return UnitConversions.MeterDistanceToImperialFIEString(distance);
        }

        public static string ElevationString(bool isMetric, double? value)
        {
            if (value.HasValue)
            {
                if (isMetric)
                    return value.Value.ToString("F3") + " m";
                return UnitConversions.MeterElevationToImperialFIEString(value.Value).ToString();
            }
            // A missing value yields an empty string in either unit system.
            return "";
        }
    }
}
