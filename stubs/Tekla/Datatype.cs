// Stands in for the Tekla Structures Open API (Tekla.Structures.Datatype.dll): model settings and units.
using System.Collections.Generic;

namespace Tekla.Structures.Datatype
{
    public static class Settings
    {
        // Stand-in setting: the model's option values (e.g. "distance_decimals").
        private static readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public static bool TryGetValue(string name, out object value)
        {
            return Values.TryGetValue(name, out value);
        }
    }

    public struct Distance
    {
        public enum UnitType { Millimeter, Centimeter, Meter, Inch, Foot }

        // Stand-in setting: the unit the user has chosen; model geometry itself is in millimetres.
        public static UnitType CurrentUnitType { get; set; } = UnitType.Millimeter;
    }
}
