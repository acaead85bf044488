// Stands in for the Tekla Structures Open API (Tekla.Structures.Model.dll, Model.UI): model views, the user's
// selection, object colours and meshes, held as the caller sets them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model.UI
{
    public class View
    {
        internal static readonly List<View> Views = new List<View>();
        internal bool Visible;

        public Identifier Identifier { get; set; } = new Identifier();
        public string Name { get; set; }

        public bool Insert()
        {
            Identifier = new Identifier(Model.NextId());
            Views.Add(this);
            return true;
        }
    }

    public static class ViewHandler
    {
        public static ModelViewEnumerator GetAllViews() => new ModelViewEnumerator(View.Views);

        public static ModelViewEnumerator GetVisibleViews() => new ModelViewEnumerator(View.Views.Where(v => v.Visible));

        public static bool ShowView(View view) => view.Visible = true;
    }

    public class ModelViewEnumerator : ItemEnumerator<View>
    {
        internal ModelViewEnumerator(IEnumerable<View> views) : base(views) { }

        public int Count => Items.Count;
    }

    public class ModelObjectSelector
    {
        private static readonly List<ModelObject> selected = new List<ModelObject>();

        public ModelObjectEnumerator GetSelectedObjects() => new ModelObjectEnumerator(selected);

        public bool Select(ArrayList objects)
        {
            selected.Clear();
            selected.AddRange(objects.Cast<ModelObject>());
            return true;
        }
    }

    public class Color
    {
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
        public double Transparency { get; set; }
    }

    public static class ModelObjectVisualization
    {
        private static readonly Dictionary<ModelObject, Color> states = new Dictionary<ModelObject, Color>();
        private static readonly Dictionary<ModelObject, TemporaryTransparency> transparencies = new Dictionary<ModelObject, TemporaryTransparency>();

        /// <summary>
        /// Transparency is only stored and never read back or shown, unlike Tekla, which changes
        /// how the objects are displayed.
        /// </summary>
        public static bool SetTransparencyForAll(TemporaryTransparency transparency)
        {
            Model.Objects.ForEach(o => transparencies[o] = transparency);
            return true;
        }

        public static bool SetTransparency(List<ModelObject> objects, TemporaryTransparency transparency)
        {
            objects.ForEach(o => transparencies[o] = transparency);
            return true;
        }

        /// <summary>
        /// Always false in this stub, since nothing fills states, unlike Tekla, which gives the
        /// colour the object is currently shown in.
        /// </summary>
        public static bool GetRepresentation(ModelObject modelObject, ref Color color)
        {
            if (!states.TryGetValue(modelObject, out var c)) return false;
            color.Red = c.Red;
            color.Green = c.Green;
            color.Blue = c.Blue;
            color.Transparency = c.Transparency;
            return true;
        }
    }

    public enum TemporaryTransparency { VISIBLE, HIDDEN }

    // The camera of a model view; Modify stores it with the view, Select reads it back.
    public class ViewCamera
    {
        private static readonly Dictionary<View, ViewCamera> cameras = new Dictionary<View, ViewCamera>();

        public View View { get; set; }
        public Point Location { get; set; } = new Point();
        public Vector DirectionVector { get; set; } = new Vector();
        public Vector UpVector { get; set; } = new Vector();

        public bool Select()
        {
            if (View == null || !cameras.TryGetValue(View, out var camera)) return false;
            Location = camera.Location;
            DirectionVector = camera.DirectionVector;
            UpVector = camera.UpVector;
            return true;
        }

        public bool Modify()
        {
            if (View == null) return false;
            cameras[View] = new ViewCamera { View = View, Location = Location, DirectionVector = DirectionVector, UpVector = UpVector };
            return true;
        }
    }

    public class Mesh
    {
        public ArrayList Points { get; } = new ArrayList();
        public ArrayList Triangles { get; } = new ArrayList();

        public int AddPoint(Point point) => Points.Add(point);

        public void AddTriangle(int a, int b, int c)
        {
            Triangles.Add(a);
            Triangles.Add(b);
            Triangles.Add(c);
        }
    }
}
