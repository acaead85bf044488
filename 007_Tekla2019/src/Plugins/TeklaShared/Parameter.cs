using System;
using Tekla.Structures;
using Tekla.Structures.Datatype;
using Tekla.Structures.Filtering;
using Tekla.Structures.Filtering.Categories;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

namespace Tekla2019.Upload
{
    public class Parameter : IDisposable
    {
        public enum StorageType
        {
            Integer,
            Double,
            String,
            None
        }

        public enum UnitType
        {
            Date,
            Angle,
            SquareMeter,
            Area,
            Length,
            Unknown
        }

        public enum DisplayUnitType
        {
            None,
            DUT_METERS,
            DUT_CENTIMETERS,
            DUT_MILLIMETERS,
            DUT_DECIMAL_FEET,
            DUT_DECIMAL_INCHES,
            DUT_SQUARE_FEET,
            DUT_SQUARE_METERS,
            DUT_CUBIC_FEET,
            DUT_CUBIC_METERS,
            DUT_PERCENTAGE,
            DUT_SQUARE_INCHES,
            DUT_SQUARE_CENTIMETERS,
            DUT_SQUARE_MILLIMETERS,
            DUT_CUBIC_INCHES,
            DUT_CUBIC_CENTIMETERS,
            DUT_CUBIC_MILLIMETERS,
            DUT_DECIMAL_DEGREES,
            DUT_KILOGRAMS_MASS,
            DUT_KILOGRAMS_PER_CUBIC_METER,
            DUT_KILONEWTONS,
            DUT_KILOGRAMS_MASS_PER_METER,
        }

        public DisplayUnitType DUType { get; set; }
        public string Name { get; set; }
        public StorageType SType { get; set; }
        public UnitType UType { get; set; }

        public string Value { get; set; }

        public Parameter(string name, string storagetype, string unitType, string dut)
        {
            this.Name = name;
            this.SType = ParseStorageType(storagetype);
            this.UType = ParseUnitType(unitType);
            this.DUType = ParseDisplayUnitType(dut);
        }

        private DisplayUnitType ParseDisplayUnitType(string dut)
        {
            switch (dut)
            {
                case "Degrees":
                    return DisplayUnitType.DUT_DECIMAL_DEGREES;
                case "m2":
                    return DisplayUnitType.DUT_SQUARE_METERS;
                case "m3":
                    return DisplayUnitType.DUT_CUBIC_METERS;
                case "mm2":
                    return DisplayUnitType.DUT_SQUARE_MILLIMETERS;
                case "mm3":
                    return DisplayUnitType.DUT_CUBIC_MILLIMETERS;
                case "mm":
                    return DisplayUnitType.DUT_MILLIMETERS;
                case "kg":
                    return DisplayUnitType.DUT_KILOGRAMS_MASS;
                case "kg/m3":
                    return DisplayUnitType.DUT_KILOGRAMS_PER_CUBIC_METER;
                case "kN":
                    return DisplayUnitType.DUT_KILONEWTONS;
                case "kg/m":
                    return DisplayUnitType.DUT_KILOGRAMS_MASS_PER_METER;

                default:
                    return DisplayUnitType.None;
            }
        }
        private UnitType ParseUnitType(string unit)
        {
            switch (unit)
            {
                case "Angle":
                    return UnitType.Angle;
                case "Area":
                    return UnitType.Area;
                case "Length":
                    return UnitType.Length;
                default:
                    return UnitType.Unknown;
            }
        }

        private StorageType ParseStorageType(string dataType)
        {
            switch (dataType)
            {
                case "INTEGER":
                    return StorageType.Integer;
                case "CHARACTER":
                    return StorageType.String;
                case "FLOAT":
                    return StorageType.Double;
                default:
                    return StorageType.None;
            }
        }

        public void Dispose()
        {
            //Intentionally left empty for now
        }
    }
}
