/*
 * Turns a Tekla model object's properties into a flat list of typed name/value items, grouped for
 * XML output. GetProperties gathers values into one case-insensitive Hashtable: the temporary
 * identifier, a part's assembly number, a few readable fields per object type, and then the report
 * properties named in the three ArrayLists. It then moves the entries named in the General and
 * Position lists into those groups and puts whatever is left into the Unknown group. Each
 * PropertyItem carries a numeric storage code from GetStorageType, and values of other types or
 * over 1024 bytes or characters are dropped. ToXElement and CreateGroups write the p and enum
 * elements, and the gid of each p refers to an id in the enum. Parameter separately parses string
 * descriptors of storage, unit and display unit into enums.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Windows.Controls;
using PluginCore.Utils;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using Exception = System.Exception;
using Matrix = Tekla.Structures.Geometry3d.Matrix;
using Part = Tekla.Structures.Model.Part;
using Point = Tekla.Structures.Geometry3d.Point;
using Vector = Tekla.Structures.Geometry3d.Vector;

namespace Tekla2019.Upload
{
    /// <summary>
    /// Modelprecision is shared static state read by every PropertyItem.Value setter: when it holds
    /// a boxed int, doubles keep that many decimals, otherwise three.
    /// </summary>
    public static class Properties
    {
        //GENERAL
        public static object Modelprecision;
        /// <summary>
        /// Group list names are looked up in the case-insensitive property table, so NAME here
        /// picks up the Name key added by GetModelObjectProperties, and the resulting item carries
        /// this list's spelling.
        /// </summary>
        public static List<string> GeneralGroupEntry = new List<string>(){"NAME", "PROFILE", "MATERIAL", "FINISH", "CLASS"};

        //POSITION
        public static List<string> PositionGroupEntry =
            new List<string>()
                {"VERTICAL", "ROTATION", "HORIZONTAL", "TOP", "BOTTOM"};

        //CAST
        public static List<string> CastGroupEntry = new List<string>()
        {
            "CAST_UNIT_SERIAL_NUMBER", "CAST_UNIT_NAME"
        };
        //DEFORMING
        public static List<string> DeformingGroupEntry =
            new List<string>() { "NORMALIZED_WARPING_CONSTANT" };

        //OTHER
        
        public static ArrayList StringProperties = new ArrayList() {
            "TYPE",
            "Name",
            "MATERIAL",
            "FINISH",        
            "CHECKED_BY",
            "CREATED_BY",
            "DATE_CHECKED",
            "MARK",
            "GRADE",
            "STANDARD",
            "SHORT_NAME",
            "OWNER",
            "PROFILE",
            "SCALE",
            "SIZE",
            "CLASS",
            "CAST_UNIT_TYPE",
            "CAST_UNIT_NAME",
            "WELD_TEXT",
            "WELD_TYPE1",
            "WELD_TYPE2",
            "WELD_VOLUME",
            "CC_EXACT",
            "CC_EXACT_CROSS",
            "CC_EXACT_LONG",
            "HOOK_END_ANGLE",
            "HOOK_START_ANGLE",
            "TITLE1",
            "TITLE2",
            "TITLE3",
            "CREATED_BY"
        };

        /// <summary>
        /// IntProperties, StringProperties and DoubleProperties are passed to
        /// GetAllReportProperties in GetProperties, which fills the shared table with values for
        /// these names.
        /// </summary>
        public static ArrayList IntProperties = new ArrayList(){
            "NUMBER#1",
            "NUMBER#2",
            "PHASE",
            "ASSEMBLY_SERIAL_NUMBER",
            "ASSEMBLY_START_NUMBER",
            "CAST_UNIT_SERIAL_NUMBER",
            "NUMBER_OF_BARS_IN_GROUP",
            "SERIAL_NUMBER",
            "TYPENUMBER",
            "PART_SERIAL_NUMBER",
            "PART_START_NUMBER",
            "POUR_NUMBER",
            "POUR_PHASE",
            "WELD_NUMBER",
            "WELD_NUMBER_PREFIX",
            "DATE_ISSUE",
            "DATE_MODIFY",
            "DATE_APPROVED",
            "DATE_CHECKED",
            "IS_LOCKED",
            "IS_ISSUED",
            "IS_FROZEN",
            "CAST_UNIT_SERIAL_NUMBER"

        };

        /// <summary>
        /// A value that comes back as a Double gets storage code 2 and is rounded to Modelprecision
        /// decimals when it is stored in a PropertyItem.
        /// </summary>
        public static ArrayList DoubleProperties = new ArrayList(){
            "THICKNESS",
            "DIMENSION",
            "LENGTH",
            "WIDTH",
            "AREA",
            "AREA_GROSS",
            "HEIGHT",
            "RADIUS",
            "WEIGHT_NET",
            "FLANGE_WIDTH",
            "FLANGE_THICKNESS",
            "PRIMARYWEIGHT",
            "HOLE_TOLERANCE",
            "HOOK_END",
            "HOOK_END_RADIUS",
            "HOOK_END_LENGTH",
            "HOOK_START",
            "HOOK_START_RADIUS",
            "HOOK_START_LENGTH"
        };

        /// <summary>
        /// Matches an uppercase letter, a space or a digit from 1 to 3 that is not at a word
        /// boundary, so FormatPropertyString turns "AssemblyNumber" into "Assembly Number" and
        /// "Weight2" into "Weight 2".
        /// </summary>
        static Regex pattern = new Regex(@"(\B[A-Z 1-3])");

        /// <summary>
        /// Carries the key and value that could not be read, and builds its Message text from both.
        /// </summary>
        private class InvalidPropertyException : Exception
        {
            private readonly string _key;
            private readonly string _val;

            public InvalidPropertyException(string key, string val)
            {
                this._key = key;
                this._val = val;
            }

            public string Key { get { return _key; } }

            public string Value { get { return _val; } }
            public override string Message
            {
                get
                {
                    return "Property " + this._key + " with the value " + this._val +
                           ", couldn't be accessed from Tekla's data base";
                }
            }
        }

        /// <summary>
        /// One output property row; Storagetype must be assigned before Value, because the Value
        /// setter reads it to decide whether to round.
        /// </summary>
        public class PropertyItem
        {
            private string name;
            private int storagetype;
            private int displayunittype;
            private int groupID;
            private string value;

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            public int Storagetype
            {
                get { return storagetype; }
                set { storagetype = value; }
            }

            public int Displayunittype
            {
                get { return displayunittype; }
                set { displayunittype = value; }
            }

            public int GroupID
            {
                get { return groupID; }
                set { groupID = value; }
            }

            public string Value
            {
                get { return value; }
                set
                {
                    
                    // Storage code 2 means double: the text is parsed with the current culture,
                    // rounded, and written with the invariant culture. For example, "12.34567"
                    // with Modelprecision holding 2 becomes "12.35", and with no int precision it
                    // becomes "12.346". Text that does not parse becomes "0".
                    if (storagetype == 2)
                    {
                        double Value;
                        double.TryParse(value.ToString(), out Value);
                        if(Properties.Modelprecision is int prec)
                            this.value = Math.Round(Value, prec).ToString(CultureInfo.InvariantCulture);
                        else
                            this.value = Math.Round(Value, 3).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                        this.value = value;
                }
            }

            /// <summary>
            /// Produces an element such as p n="Cast Unit Name" stype="3" v="..." gid="0". The name
            /// passes through FormatDelimiterString, and Displayunittype is not written.
            /// </summary>
            public XElement ToXElement()
            {
                XElement element = new XElement("p");
                element.Add(new XAttribute("n", FormatDelimiterString(name)));
                element.Add(new XAttribute("stype", storagetype));
                element.Add(new XAttribute("v", value));
                element.Add(new XAttribute("gid", groupID));
                return element;
            }

            public PropertyItem()
            {

            }
        }

        /// <summary>
        /// Splits on dots, underscores and hyphens, keeps each part's first character, lowercases
        /// the rest and joins the parts with spaces, so "CAST_UNIT_NAME" becomes "Cast Unit Name".
        /// Spaces are not delimiters, so "Temporary ID" becomes "Temporary id". Each part must be
        /// non-empty, because First throws on an empty string.
        /// </summary>
        public static string FormatDelimiterString(string s)
        {
            var output = new StringBuilder();
            var parts = s.Split('.','_','-');

            for (var i = 0; i < parts.Length; i++)
            {
                var first = parts[i].First();
                var rest = parts[i].Substring(1).ToLower();
                
                output.Append(first);
                output.Append(rest);
                
                // append space after each part
                output.Append(' ');
            }

            return output.ToString().TrimEnd();
        }

        /// <summary>
        /// Inserts a space before every match of pattern; see the example at the regex.
        /// </summary>
        public static string FormatPropertyString(string s)
        {
            return pattern.Replace(s, " $1");
        }


        /// <summary>
        /// Adds a few readable properties for Part, Reinforcement, Weld, PourObject and BoltGroup;
        /// any other type adds nothing. An exception is swallowed, so entries added before a
        /// failing getter stay in the table and the rest for that object are skipped.
        /// </summary>
        public static void GetModelObjectProperties(this ModelObject modelObject, ref Hashtable table)
        {
            

            try
            {

                switch (modelObject)
                {
                    case Part part:
                        AddSafe(ref table, "Class", part.Class);
                        var castunitType = TryGetUnitType(part);
                        // The enum name is reformatted, so PRECAST is stored as "Precast" and
                        // CAST_IN_PLACE as "Cast In Place".
                        if (castunitType != null)
                            AddSafe(ref table, "Cast Unit Type", FormatDelimiterString(castunitType.ToString()));
                        // Numbering joins prefix and start number with no separator, so prefix "P"
                        // and start 1 give "P1".
                        AddSafe(ref table, "Numbering", ConvertNumberingFormat(part.PartNumber));
                        AddSafe(ref table, "Finish", part.Finish);
                        AddSafe(ref table, "Name", part.Name);
                        break;
                    case Reinforcement reinforcement:
                        AddSafe(ref table, "Class", reinforcement.Class.ToString());
                        AddSafe(ref table, "Grade", reinforcement.Grade);
                        AddSafe(ref table, "Numbering", ConvertNumberingFormat(reinforcement.NumberingSeries));
                        AddSafe(ref table, "Name", reinforcement.Name);
                        break;
                    case Weld weld:
                        AddSafe(ref table, "Finish Above", weld.FinishAbove.ToString());
                        AddSafe(ref table, "Finish Below", weld.FinishBelow.ToString());
                        AddSafe(ref table, "Numbering", ConvertNumberingFormat(weld.WeldNumberPrefix, weld.WeldNumber));
                        break;
                    case PourObject pourObject:
                        AddSafe(ref table, "Class", pourObject.Class.ToString());
                        AddSafe(ref table, "Pour Number", pourObject.PourNumber);
                        AddSafe(ref table, "Pour Type", pourObject.PourType);
                        AddSafe(ref table, "Concrete Mixture", pourObject.ConcreteMixture);
                        break;
                    case BoltGroup bolts:
                        // Size, standard, tolerance and length are only added when Bolt is true.
                        if (bolts.Bolt)
                        {
                            AddSafe(ref table, "Bolt Size", bolts.BoltSize.ToString());
                            AddSafe(ref table, "Bolt Standard", bolts.BoltStandard);
                            AddSafe(ref table, "Tolerance", bolts.Tolerance.ToString());
                            AddSafe(ref table, "Length", bolts.Length.ToString());
                        }

                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Derives the cast unit type from the part's assembly: a precast assembly maps to PRECAST
        /// and an in-situ assembly maps to CAST_IN_PLACE. A missing assembly, UNKNOWN_ASSEMBLY or
        /// any other type gives null.
        /// </summary>
        private static Part.CastUnitTypeEnum? TryGetUnitType(Part part)
        {
            var assSysType = part.GetAssembly()?.GetAssemblyType();
            if(assSysType != null && assSysType != Assembly.AssemblyTypeEnum.UNKNOWN_ASSEMBLY)
            {
                switch (assSysType)
                {
                    case Assembly.AssemblyTypeEnum.PRECAST_ASSEMBLY:
                        return Part.CastUnitTypeEnum.PRECAST;
                    case Assembly.AssemblyTypeEnum.IN_SITU_ASSEMBLY:
                        return Part.CastUnitTypeEnum.CAST_IN_PLACE;
                }
            }
            return null;
        }

        /// <summary>
        /// Skips null or empty keys and values and never overwrites, so the first value stored
        /// under a key wins. The ToUpper check also catches an uppercase duplicate when the
        /// caller's table is case-sensitive. The table built in GetProperties is already
        /// case-insensitive.
        /// </summary>
        private static void AddSafe(ref Hashtable table, string key, string value)
        {
            if (String.IsNullOrEmpty(key) || String.IsNullOrEmpty(value))
            {
                // Cannot receive key or value that is null or empty
                return;
            }

            if (!table.ContainsKey(key) && !table.ContainsKey(key.ToUpper()))
                table.Add(key, value);
        }

        /// <summary>
        /// Formats a series as prefix followed directly by start number.
        /// </summary>
        private static string ConvertNumberingFormat(NumberingSeries series, char? delimiter = null)
        {
            return string.Format("{0}{1}", series.Prefix, series.StartNumber);
        }

        /// <summary>
        /// Wraps a weld's prefix and number in a NumberingSeries so welds share the same format.
        /// </summary>
        private static string ConvertNumberingFormat(string prefix, int startNumber, char? delimiter = null)
        {
            var series = new NumberingSeries(prefix, startNumber);
            return ConvertNumberingFormat(series);
        }

        /// <summary>
        /// Measures a value for the 1024 limit: an int counts as 4 bytes, a double as 8, and a
        /// string as its character count. Any other storage code returns 1025, so those items never
        /// pass the limit.
        /// </summary>
        private static int GetValueSize(PropertyItem item)
        {
            switch(item.Storagetype)
            {
                case 1: //int
                    var Int32Value = 0;
                    int.TryParse(item.Value, out Int32Value);
                    return BitConverter.GetBytes(Int32Value).Length;
                case 2: //double
                    var DoubleValue = 0.0;
                    double.TryParse(item.Value, out DoubleValue);
                    return BitConverter.GetBytes(DoubleValue).Length;
                case 3: //String
                    return (item.Value.ToCharArray()).Length;
                default:
                    return 1025;
            }
        }

        /// <summary>
        /// Moves each listed entry found in the table into the list with the given group id.
        /// Accepted entries are removed from the table so AddUnknownProperties does not list them
        /// again. An oversized entry stays in the table, is measured again there and is dropped.
        /// Removing is allowed here because the loop walks the list, not the table.
        /// </summary>
        private static void AddGroupProperties(List<string> groupEntry, GroupEnum groupEnum, ref List<PropertyItem> properties,
            ref Hashtable teklaProperties)
        {
            //Check for entries and add to property list
            foreach (var entry in groupEntry)
            {
                var newPropertyItem = new PropertyItem();
                if (teklaProperties.ContainsKey(entry))
                {
                    var value = teklaProperties[entry];
                    // Storagetype is set before Value in this initializer so the setter sees the
                    // right code and rounds doubles.
                    newPropertyItem = new PropertyItem()
                    {
                        Name = entry,
                        GroupID = (int) groupEnum,
                        Storagetype = Properties.GetStorageType(value.GetType()),
                        Value = Convert.ChangeType(value, Type.GetTypeCode(value.GetType())).ToString()
                    };

                    if(GetValueSize(newPropertyItem) <= 1024)
                    {
                        properties.Add(newPropertyItem);
                        teklaProperties.Remove(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Turns every entry still in the table into an item under the Unknown group by default,
        /// keeping the table's own key spelling, for example "Temporary ID". The table is only read
        /// here, which keeps the foreach valid.
        /// </summary>
        private static void AddUnknownProperties(ref List<PropertyItem> properties,ref Hashtable teklaProperties,
            GroupEnum groupEnum = GroupEnum.Unknown)
        {
            //Check for entries and add to property list
            foreach (DictionaryEntry item in teklaProperties)
            {
                var entry = new PropertyItem();
                var key = item.Key as string;
                var value = item.Value;
                entry = new PropertyItem()
                {
                    Name = key,
                    GroupID = (int) groupEnum,
                    Storagetype = Properties.GetStorageType(value.GetType()),
                    Value = Convert.ChangeType(value, Type.GetTypeCode(value.GetType())).ToString()
                };

                if(GetValueSize(entry) <= 1024)
                    properties.Add(entry);
            }
        }

        /// <summary>
        /// Unlike ConvertNumberingFormat, this puts a space between prefix and start number, so "A"
        /// and 1 give "A 1".
        /// </summary>
        private static string FormatNumberSeries(NumberingSeries series)
        {
            return (series.Prefix + " " + series.StartNumber);
        }

        /// <summary>
        /// Builds the item list in this order: General items in list order, then Position items,
        /// then the remaining entries in Hashtable enumeration order.
        /// </summary>
        public static List<PropertyItem> GetProperties(this ModelObject modelObject)
        {
            
            var properties = new List<PropertyItem>();
            // Keys compare ignoring case, so NAME from the group lists matches Name from
            // GetModelObjectProperties and AddSafe's duplicate check covers any casing.
            var unknownTeklaProperties = new Hashtable(StringComparer.OrdinalIgnoreCase);

            //Get identifier property values
            unknownTeklaProperties.Add("Temporary ID",modelObject.Identifier.ID);
            // Only parts get an assembly number, formatted with a space by FormatNumberSeries.
            if (modelObject is Part part)
            {
                unknownTeklaProperties.Add("Assembly_Number", FormatNumberSeries(part.AssemblyNumber));
            }


            // The readable values are added before the report properties, so they hold their keys
            // first in the table.
            GetModelObjectProperties(modelObject, ref unknownTeklaProperties);
            //Get Report properties and insert to unknownTeklaProperties
            modelObject.GetAllReportProperties(StringProperties, DoubleProperties, IntProperties,
                ref unknownTeklaProperties);
            
            // The group passes must run before AddUnknownProperties, because they remove what they
            // take; otherwise every property would also appear under Unknown.
            AddGroupProperties(GeneralGroupEntry, GroupEnum.General, ref properties, ref unknownTeklaProperties);
            AddGroupProperties(PositionGroupEntry, GroupEnum.Position, ref properties, ref unknownTeklaProperties);
            AddUnknownProperties(ref properties,ref unknownTeklaProperties);

            return properties;
        }

        /// <summary>
        /// Writes an enum element named group with one e child per GroupEnum value, giving its name
        /// and int id. These ids match the gid attributes that ToXElement writes.
        /// </summary>
        public static XElement CreateGroups()
        {
            XElement groups = new XElement("enum");
            groups.Add(new XAttribute("name", "group"));
            foreach (var value in Enum.GetValues(typeof(GroupEnum)))
            {
                XElement element = new XElement("e");
                element.Add(new XAttribute("n", (GroupEnum) value));
                element.Add(new XAttribute("id", (int) value));
                groups.Add(element);
            }

            return groups;
        }

        /// <summary>
        /// Maps a runtime type name to the storage code used here: String is 3, Double is 2 and
        /// Int32 is 1. Anything else, such as Int64 or Boolean, is 4, and GetValueSize then rejects
        /// it.
        /// </summary>
        public static int GetStorageType(Type type)
        {
            switch(type.Name)
            {
                case "String":
                    return 3;
                case "Double":
                    return 2;
                case "Int32":
                    return 1;
                default:
                    return 4;
            }
        }
    }

    /// <summary>
    /// Holds one parameter's name and value together with storage, unit and display unit enums
    /// parsed from their text forms. Dispose does nothing.
    /// </summary>
    public class Parameter : IDisposable
    {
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
            DUT_KILOGRAMS_MASS_PER_METER
        }

        /// <summary>
        /// These ordinals (Integer 0 to None 3) are not the codes that Properties.GetStorageType
        /// returns (1 to 4), so the two cannot be exchanged directly.
        /// </summary>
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

        /// <summary>
        /// Maps unit abbreviations such as "mm", "kg/m3" and "kN" to display unit values; any text
        /// not listed gives None.
        /// </summary>
        private DisplayUnitType ParseDisplayUnitType(string dut)
        {
            switch(dut)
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

        /// <summary>
        /// Only "Angle", "Area" and "Length" are recognised; anything else gives Unknown.
        /// </summary>
        private UnitType ParseUnitType(string unit)
        {
            switch(unit)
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

        /// <summary>
        /// Maps INTEGER, CHARACTER and FLOAT to Integer, String and Double; anything else gives
        /// None.
        /// </summary>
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

        public string Name { get; set; }
        public StorageType SType { get; set; }
        public UnitType UType { get; set; }
        public DisplayUnitType DUType { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Parses the three descriptor strings once at construction; Value stays null until it is
        /// set.
        /// </summary>
        public Parameter(string name, string storagetype, string unitType, string dut)
        {
            Name = name;
            SType = ParseStorageType(storagetype);
            UType = ParseUnitType(unitType);
            DUType = ParseDisplayUnitType(dut);
        }



        public void Dispose()
        {
        }
    }
}
