// Stands in for the Tekla Structures Open API (Tekla.Structures.dll): identifiers, settings, program info.
// The host program's answers (advanced options, version) are settings of the stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tekla.Structures
{
    public class Identifier
    {
        public int ID;
        public Guid GUID;

        internal Identifier() { }

        internal Identifier(int id)
        {
            ID = id;
            GUID = Guid.NewGuid();
        }
    }

    public static class TeklaStructuresSettings
    {
        // Stand-in setting: advanced options of the running Tekla (string or bool values).
        private static readonly Dictionary<string, object> AdvancedOptions = new Dictionary<string, object>();

        public static bool GetAdvancedOption(string name, ref string value)
        {
            if (!(AdvancedOptions.TryGetValue(name, out var v) && v is string s)) return false;
            value = s;
            return true;
        }

        public static bool GetAdvancedOption(string name, ref bool value)
        {
            if (!(AdvancedOptions.TryGetValue(name, out var v) && v is bool b)) return false;
            value = b;
            return true;
        }
    }

    public static class TeklaStructuresInfo
    {
        // Stand-in settings: the version and build of the running Tekla.
        private static string ProgramVersion = "2019.0";
        private static string BuildNumber = "0";

        public static string GetCurrentProgramVersion() => ProgramVersion;

        public static string GetBuildNumber() => BuildNumber;
    }

    public enum TeklaStructuresDatabaseTypeEnum
    {
        BEAM = 1
    }

    // Walks the items the stand-in holds (faces, loops, vertices, objects, views, drawings).
    public abstract class ItemEnumerator<T> : IEnumerator
    {
        protected readonly List<T> Items;
        private int index = -1;

        internal ItemEnumerator(IEnumerable<T> items)
        {
            Items = items.ToList();
        }

        public object Current => Items[index];

        public bool MoveNext() => ++index < Items.Count;

        public void Reset() => index = -1;
    }
}
