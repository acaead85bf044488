// Stands in for the Tekla Structures Open API (Tekla.Structures.Model.dll): a model that holds the objects
// a caller inserts and returns them through its selectors and enumerators. Connection status, model and
// project information are settings of the stand-in (one model is open at a time, as in Tekla).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Filtering;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Solid;

namespace Tekla.Structures.Model
{
    public class Model
    {
        internal static readonly List<ModelObject> Objects = new List<ModelObject>();
        internal static TransformationPlane CurrentPlane = new TransformationPlane();
        private static int lastId;

        // Stand-in settings: whether Tekla answers, and what it tells about the open model and project.
        public static bool Connected { get; set; } = true;
        public static ModelInfo Info { get; set; } = new ModelInfo();
        private static ProjectInfo Project { get; set; } = new ProjectInfo();

        internal static int NextId() => ++lastId;

        public bool GetConnectionStatus() => Connected;

        public ModelInfo GetInfo() => Info;

        public ProjectInfo GetProjectInfo() => Project;

        public ModelObjectSelector GetModelObjectSelector() => new ModelObjectSelector();

        public WorkPlaneHandler GetWorkPlaneHandler() => new WorkPlaneHandler();
    }

    public class ModelInfo
    {
        public string ModelPath { get; set; } = "";
        public string ModelName { get; set; } = "";
    }

    public class ProjectInfo
    {
        // Stand-in setting: the base points defined in the project.
        public static readonly List<BasePoint> BasePoints = new List<BasePoint>();

        public string GUID { get; set; } = "";

        public static List<BasePoint> GetBasePoints() => new List<BasePoint>(BasePoints);
    }

    public class ModelObjectSelector
    {
        public ModelObjectEnumerator GetAllObjects() => new ModelObjectEnumerator(Model.Objects);

        // Callers pass the types as an array or one by one.
        public ModelObjectEnumerator GetAllObjectsWithType(params Type[] TypeFilter)
        {
            return new ModelObjectEnumerator(Model.Objects.Where(o => TypeFilter.Any(t => t.IsInstanceOfType(o))));
        }

        public ModelObjectEnumerator GetAllObjectsWithType(ModelObject.ModelObjectEnum Enum)
        {
            return GetAllObjectsWithType(new[] { Enum == ModelObject.ModelObjectEnum.GRID ? typeof(Grid) : typeof(ModelObject) });
        }

        public ModelObjectEnumerator GetObjectsByFilter(BinaryFilterExpressionCollection FilterExpression)
        {
            return new ModelObjectEnumerator(Model.Objects.Where(FilterExpression.Matches));
        }
    }

    public sealed class ModelObjectEnumerator : ItemEnumerator<ModelObject>
    {
        public static bool AutoFetch { get; set; }

        public bool SelectInstances { get; set; } = true;

        internal ModelObjectEnumerator(IEnumerable<ModelObject> items) : base(items) { }

        public new ModelObject Current => (ModelObject)base.Current;

        public IEnumerator GetEnumerator() => this;
    }

    public abstract class ModelObject
    {
        public enum ModelObjectEnum { UNKNOWN, GRID }

        public Identifier Identifier { get; set; } = new Identifier();

        // Stand-in settings: what the object reports and holds.
        public Dictionary<string, object> ReportProperties { get; } = new Dictionary<string, object>();
        private List<ModelObject> Children { get; } = new List<ModelObject>();
        private CoordinateSystem CoordinateSystem { get; set; } = new CoordinateSystem();

        public bool Insert()
        {
            if (Model.Objects.Contains(this)) return false;
            Identifier = new Identifier(Model.NextId());
            Model.Objects.Add(this);
            return true;
        }

        /// <summary>
        /// Always empty in this stub, as nothing fills Children, unlike Tekla, which returns the
        /// object's child objects.
        /// </summary>
        public ModelObjectEnumerator GetChildren() => new ModelObjectEnumerator(Children);

        /// <summary>
        /// Always the default system (origin, X and Y axes) in this stub, unlike Tekla, which gives
        /// the object's own coordinate system.
        /// </summary>
        public CoordinateSystem GetCoordinateSystem() => CoordinateSystem;

        public bool GetReportProperty(string name, ref string value)
        {
            if (!(ReportProperties.TryGetValue(name, out var v) && v is string s)) return false;
            value = s;
            return true;
        }

        public bool GetAllReportProperties(ArrayList stringNames, ArrayList doubleNames, ArrayList intNames, ref Hashtable values)
        {
            foreach (var (names, type) in new[] { (stringNames, typeof(string)), (doubleNames, typeof(double)), (intNames, typeof(int)) })
            {
                foreach (string name in names)
                {
                    if (ReportProperties.TryGetValue(name, out var v) && v?.GetType() == type) values[name] = v;
                }
            }
            return true;
        }
    }

    public class Solid : ISolid
    {
        private readonly Face[] faces;

        public Point MinimumPoint { get; }
        public Point MaximumPoint { get; }

        // Stand-in: a solid made of its faces; its box is computed from their vertices.
        public Solid(params Face[] faces)
        {
            this.faces = faces;
            var points = faces.SelectMany(f => AllItems(f.GetLoopEnumerator()).Cast<Loop>())
                .SelectMany(l => AllItems(l.GetVertexEnumerator()).Cast<Point>()).ToList();
            if (points.Count == 0) return;
            MinimumPoint = new Point(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            MaximumPoint = new Point(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
        }

        private static IEnumerable<object> AllItems(IEnumerator e)
        {
            while (e.MoveNext()) yield return e.Current;
        }

        public FaceEnumerator GetFaceEnumerator() => new FaceEnumerator(faces);
    }

    public abstract class Part : ModelObject
    {
        public enum CastUnitTypeEnum { PRECAST, CAST_IN_PLACE }

        public string Class { get; set; }
        public string Finish { get; set; }
        public string Name { get; set; }
        public Material Material { get; set; } = new Material();
        public NumberingSeries PartNumber { get; set; } = new NumberingSeries("", 1);
        public NumberingSeries AssemblyNumber { get; set; } = new NumberingSeries("", 1);

        // Stand-in settings: the assembly the part belongs to, and its solid.
        private Assembly Assembly { get; set; }
        public Solid Solid { get; set; }

        /// <summary>
        /// Always null in this stub, as nothing sets Assembly, unlike Tekla, which returns the
        /// assembly the part belongs to.
        /// </summary>
        public Assembly GetAssembly() => Assembly;

        public Solid GetSolid() => Solid;
    }

    // The concrete part type the stand-in's objects are made of (database type BEAM).
    public class Beam : Part { }

    public class PourObject : ModelObject
    {
        public string Class { get; set; }
        public string PourNumber { get; set; }
        public string PourType { get; set; }
        public string ConcreteMixture { get; set; }
        public Solid Solid { get; set; }

        public Solid GetSolid() => Solid;
    }

    public class Assembly : ModelObject
    {
        public enum AssemblyTypeEnum { UNKNOWN_ASSEMBLY, PRECAST_ASSEMBLY, IN_SITU_ASSEMBLY }

        // Stand-in settings: the assembly's type, main part, secondaries and sub-assemblies.
        private AssemblyTypeEnum AssemblyType { get; set; }
        public ModelObject MainPart { private get; set; }
        public ArrayList Secondaries { private get; set; } = new ArrayList();
        private ArrayList SubAssemblies { get; } = new ArrayList();

        /// <summary>
        /// Always UNKNOWN_ASSEMBLY in this stub, since nothing sets AssemblyType, unlike Tekla,
        /// which returns the assembly's actual type.
        /// </summary>
        public AssemblyTypeEnum GetAssemblyType() => AssemblyType;

        public ModelObject GetMainPart() => MainPart;

        public ArrayList GetSecondaries() => Secondaries;

        /// <summary>
        /// Always an empty list in this stub, unlike Tekla, which returns the assembly's
        /// sub-assemblies.
        /// </summary>
        public ArrayList GetSubAssemblies() => SubAssemblies;
    }

    public class Reinforcement : ModelObject
    {
        public int Class { get; set; }
        public string Grade { get; set; }
        public string Name { get; set; }
        public NumberingSeries NumberingSeries { get; set; } = new NumberingSeries("", 1);
        public Solid Solid { get; set; }

        public Solid GetSolid() => Solid;
    }

    public abstract class BaseWeld : ModelObject
    {
        public enum WeldFinishTypeEnum { WELD_FINISH_NONE }

        public Solid Solid { get; set; }

        public Solid GetSolid() => Solid;
    }

    public class Weld : BaseWeld
    {
        public WeldFinishTypeEnum FinishAbove { get; set; }
        public WeldFinishTypeEnum FinishBelow { get; set; }
        public string WeldNumberPrefix { get; set; }
        public int WeldNumber { get; set; }
    }

    public abstract class BoltGroup : ModelObject
    {
        public bool Bolt { get; set; } = true;
        public double BoltSize { get; set; }
        public double Tolerance { get; set; }
        public double Length { get; set; }
        public string BoltStandard { get; set; }
        public Solid Solid { get; set; }

        public Solid GetSolid() => Solid;

        public Solid GetSolid(bool withHoles) => Solid;
    }

    public class BoltArray : BoltGroup { }

    public class BaseComponent : ModelObject { }

    public class Material
    {
        public string MaterialString { get; set; }
    }

    public class NumberingSeries
    {
        public string Prefix { get; set; }
        public int StartNumber { get; set; }

        public NumberingSeries(string prefix, int startNumber)
        {
            Prefix = prefix;
            StartNumber = startNumber;
        }
    }

    public sealed class BasePoint
    {
        public string Name { get; set; }
        public Guid Guid { get; set; } = Guid.NewGuid();
        public int Id { get; set; }
        public string CoordinateSystem { get; set; }
        public bool IsProjectBasePoint { get; set; }
        public bool IsCurrentBasePoint { get; set; }
        public double NorthSouth { get; set; }
        public double EastWest { get; set; }
        public double AngleToNorth { get; set; }
        public double Elevation { get; set; }
        public double LocationInModelX { get; set; }
        public double LocationInModelY { get; set; }
        public double LocationInModelZ { get; set; }

        public BasePoint(string name)
        {
            Name = name;
        }
    }

    public class TransformationPlane
    {
        public Matrix TransformationMatrixToGlobal { get; }

        internal TransformationPlane() : this(new CoordinateSystem()) { }

        public TransformationPlane(CoordinateSystem coordinateSystem)
        {
            TransformationMatrixToGlobal = Matrix.ToGlobal(coordinateSystem);
        }
    }

    public class WorkPlaneHandler
    {
        public TransformationPlane GetCurrentTransformationPlane() => Model.CurrentPlane;

        /// <summary>
        /// Only stores the plane: the coordinates model objects report do not change with it in
        /// this stub, unlike Tekla, where they are then given in the new plane.
        /// </summary>
        public bool SetCurrentTransformationPlane(TransformationPlane plane)
        {
            Model.CurrentPlane = plane;
            return true;
        }
    }

    public class Events
    {
        public delegate void TeklaStructuresExitDelegate();
        public delegate void ModelUnloadingDelegate();
        public delegate void SelectionChangeDelegate();

        public event TeklaStructuresExitDelegate TeklaStructuresExit;
        public event ModelUnloadingDelegate ModelUnloading;
        public event SelectionChangeDelegate SelectionChange;

        /// <summary>
        /// Register and UnRegister do nothing and no event is ever raised in this stub, unlike
        /// Tekla, where Register starts delivering the events that have handlers attached.
        /// </summary>
        public void Register() { }

        public void UnRegister() { }
    }

    public class ReferenceModel : ModelObject { }

    public class ReferenceModelObject : ModelObject { }

    public class Grid : ModelObject
    {
        public string CoordinateX { get; set; }
        public string CoordinateY { get; set; }
        public string CoordinateZ { get; set; }
    }

    public class Transform { }
}

namespace Tekla.Structures.Model.Operations
{
    internal class Operation { }
}
