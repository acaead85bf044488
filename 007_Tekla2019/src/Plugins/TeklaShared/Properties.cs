using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Tekla.Structures.Model;

namespace Tekla2019.Upload
{
    public static class Properties
    {
        private static Regex pattern = new Regex(@"(\B[A-Z 1-3])");
        public static object Modelprecision;

        public static string FormatDelimiterString(string s)
        {
            StringBuilder sb = new StringBuilder();
            var stringList = s.Split(new char[] { '.', '_', '-' });
            for (int i = 0; i < stringList.Length; i++)
            {
                var firstChar = stringList[i].First();
                var currString = stringList[i].Substring(1).ToLower();

                sb.Append(firstChar);
                sb.Append(currString);
                sb.Append(" ");

            }

            return sb.ToString().TrimEnd();
        }

        public static string FormatPropertyString(string s)
        {
            return pattern.Replace(s, " $1");
        }

        #region Class property functions
        private class InvalidPropertyException : Exception
        {

            private readonly string _key;
            private readonly string _val;

            public InvalidPropertyException(string key, string val)
            {
                this._key = key;
                this._val = val;
            }

            public string Key => _key;

            public string Value => _val;

            public override string Message => "Property " + this._key + " with the value " + this._val +
                                              ", couldn't be accessed from Tekla's data base";
        }

        public static void GetModelObjectProperties(this ModelObject modelObject, ref Hashtable table)
        {
            try
            {
                switch (modelObject)
                {
                    case Part part:
                        AddSafe(ref table, "Class", part.Class);
                        var castUnitType = TryGetUnitType(part);
                        if (castUnitType != null) AddSafe(ref table, "Cast Unit Type", FormatDelimiterString(castUnitType.Value.ToString()));
                        AddSafe(ref table, "Numbering", ConvertNumberingFormat(part.PartNumber));
                        AddSafe(ref table, "Finish", part.Finish);
                        AddSafe(ref table, "Name", part.Name);

                        break;
                    case Reinforcement rein:
                        AddSafe(ref table, "Class", rein.Class.ToString());
                        AddSafe(ref table, "Grade", rein.Grade);
                        AddSafe(ref table, "Numbering", ConvertNumberingFormat(rein.NumberingSeries));
                        AddSafe(ref table, "Name", rein.Name);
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
                        AddSafe(ref table, "Concrete Mixture", pourObject.PourType);
                        break;
                    case BoltGroup bolts:
                        if (bolts.Bolt)
                        {
                            AddSafe(ref table, "Bolt Size", bolts.BoltSize.ToString());
                            AddSafe(ref table, "Bolt Standard", bolts.BoltStandard);
                            AddSafe(ref table, "Tolerance", bolts.Tolerance.ToString());
                            AddSafe(ref table, "Length", bolts.Length.ToString());
                        }

                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
        }


        private static Part.CastUnitTypeEnum? TryGetUnitType(Part part)
        {
            Assembly.AssemblyTypeEnum? assemblyType = part.GetAssembly()?.GetAssemblyType();
            if (assemblyType != null &&
                assemblyType != Assembly.AssemblyTypeEnum.UNKNOWN_ASSEMBLY)
            {
                switch (assemblyType)
                {
                    case Assembly.AssemblyTypeEnum.PRECAST_ASSEMBLY:
                        return Part.CastUnitTypeEnum.PRECAST;
                    case Assembly.AssemblyTypeEnum.IN_SITU_ASSEMBLY:
                        return Part.CastUnitTypeEnum.CAST_IN_PLACE;
                    default:
                        return null;
                }
            }

            return null;
        }

        private static void AddSafe(ref Hashtable table, string key, string value)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value)) return;
            if (!table.ContainsKey(key) && !table.ContainsKey(key.ToUpper())) table.Add(key, value);
        }

        private static string ConvertNumberingFormat(NumberingSeries series, char? delimiter = null)
        {
            return $"{series.Prefix}{series.StartNumber}";
        }

        private static string ConvertNumberingFormat(string prefix, int startNumber, char? delimiter = null)
        {
            return ConvertNumberingFormat(new NumberingSeries(prefix, startNumber));
        }
        #endregion

        #region propertyitem functions
        private static int GetValueSize(PropertyItem item)
        {
            switch (item.Storagetype)
            {
                case 1:
                    int.TryParse(item.Value, out var intVal);
                    return BitConverter.GetBytes(intVal).Length;
                case 2:
                    double.TryParse(item.Value, out var dblVal);
                    return BitConverter.GetBytes(dblVal).Length;
                case 3:
                    return (item.Value.ToCharArray().Length);
                default:
                    return 1025;
            }
        }

        public class PropertyItem
        {
            private string name;
            private int storagetype;
            private int displayunittype;
            private int groupID;
            private string value;
            public string Name
            {
                get
                {
                    return name;
                }

                set
                {
                    name = value;
                }
            }
            public int Storagetype
            {
                get
                {
                    return storagetype;
                }

                set
                {
                    storagetype = value;
                }
            }
            public int Displayunittype
            {
                get
                {
                    return displayunittype;
                }

                set
                {
                    displayunittype = value;
                }
            }
            public int GroupID
            {
                get
                {
                    return groupID;
                }

                set
                {
                    groupID = value;
                }
            }
            public string Value
            {
                get
                {
                    return this.value;
                }

                set
                {
                    if (storagetype == 2)
                    {
                        double.TryParse(value.ToString(), out var val);
                        this.value = Math.Round(val, Modelprecision is int ? (int)Modelprecision : 3).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        this.value = value;
                    }
                }
            }

            public XElement ToXElement()
            {
                XElement xPropItem = new XElement("p");
                xPropItem.Add(new XAttribute("n", FormatDelimiterString(name)));
                xPropItem.Add(new XAttribute("stype", storagetype));
                xPropItem.Add(new XAttribute("v", value));
                xPropItem.Add(new XAttribute("gid", groupID));

                return xPropItem;
            }
        }

        #endregion

        #region Group specifics
        public static List<string> GeneralGroupEntry = new List<string>() { "NAME", "PROFILE", "MATERIAL", "FINISH", "CLASS" };
        public static List<string> PositionGroupEntry = new List<string>() { "VERTICAL", "ROTATION", "HORIZONTAL", "TOP", "BOTTOM" };
        public static List<string> CastGroupEntry = new List<string>() { "CAST_UNIT_SERIAL_NUMBER", "CAST_UNIT_NAME" };
        public static List<string> DeformingGroupEntry = new List<string>() { "NORMALIZED_WARPING_CONSTANT" };
        #endregion

        //Tekla Datatypes
        #region Datatypes
        public static System.Collections.ArrayList StringProperties = new System.Collections.ArrayList {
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

        public static System.Collections.ArrayList IntProperties = new System.Collections.ArrayList {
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

        public static System.Collections.ArrayList DoubleProperties = new System.Collections.ArrayList {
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

        #endregion
        #region Utility Functions

        public static int GetStorageType(Type type) //return int not enum because of serialization
        {
            switch (type.Name)
            {
                case "String":
                    return 3;
                case "Double":
                    return 2;
                case "Int32":
                    return 1;
            }

            return 4;
        }

        public static List<PropertyItem> GetProperties(this ModelObject modelObject)
        {
            List<PropertyItem> props = new List<PropertyItem>();
            Hashtable table = new Hashtable();
            table.Add("Temporary ID", modelObject.Identifier.ID);

            if (modelObject is Part part)
            {
                table.Add("Assembly_Number", FormatNumberSeries(part.AssemblyNumber));
            }
            GetModelObjectProperties(modelObject, ref table);
            modelObject.GetAllReportProperties(StringProperties, DoubleProperties, IntProperties, ref table);

            AddGroupProperties(GeneralGroupEntry,
                GroupEnum.General, ref props, ref table);

            AddGroupProperties(PositionGroupEntry,
                GroupEnum.Position, ref props, ref table);

            AddUnkownProperties(ref props, ref table);


            return props;
        }

        private static string FormatNumberSeries(NumberingSeries series)
        {
            return series.Prefix + " " + series.StartNumber;
        }

        private static void AddGroupProperties(List<string> groupEntry, GroupEnum groupEnum, ref List<PropertyItem> properties, ref Hashtable teklaProperties)
        {
            foreach (string item in groupEntry)
            {
                PropertyItem p = new PropertyItem();
                if (teklaProperties.ContainsKey(item))
                {
                    object prop = teklaProperties[item];
                    p = new PropertyItem
                    {
                        Name = item,
                        GroupID = (int)groupEnum,
                        Storagetype = GetStorageType(prop.GetType()),
                        Value = Convert.ChangeType(prop, Type.GetTypeCode(prop.GetType()))
                            .ToString()
                    };

                    if (GetValueSize(p) > 1024)
                    {
                        continue;
                    }

                    properties.Add(p);
                    teklaProperties.Remove(item);
                }
            }
        }

        private static void AddUnkownProperties(ref List<PropertyItem> properties, ref Hashtable teklaProperties, GroupEnum groupEnum = GroupEnum.Unknown)
        {
            foreach (DictionaryEntry e in teklaProperties)
            {
                PropertyItem p = new PropertyItem();
                string currKey = e.Key as string;
                object prop = e.Value;

                p = new PropertyItem
                {
                    Name = currKey,
                    GroupID = (int)groupEnum,
                    Storagetype = GetStorageType(prop.GetType()),
                    Value = Convert.ChangeType(prop, Type.GetTypeCode(prop.GetType()))
                        .ToString()
                };
                if (GetValueSize(p) > 1024)
                {
                    continue;
                }

                properties.Add(p);
            }
        }

        public static XElement CreateGroups()
        {
            XElement xGroup = new XElement("enum");
            xGroup.Add(new XAttribute("name", "group"));
            foreach (GroupEnum enumVal in Enum.GetValues(typeof(GroupEnum)))
            {
                XElement xenum = new XElement("e");
                xenum.Add(new XAttribute("n", enumVal));
                xenum.Add(new XAttribute("id", (int)enumVal));
                xGroup.Add(xenum);
            }

            return xGroup;
        }
        #endregion
    }
}
