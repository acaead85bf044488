// Stands in for the Tekla Structures Open API (Tekla.Structures.Drawing.dll): drawings, their sheets, views
// and drawing objects, held as the caller inserts them; coordinates converted for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    public class DrawingHandler
    {
        internal static readonly List<Drawing> Drawings = new List<Drawing>();
        private Drawing active;

        public static DrawingHandler Instance { get; } = new DrawingHandler();

        public DrawingEnumerator GetDrawings() => new DrawingEnumerator(Drawings);

        /// <summary>
        /// Only records the drawing and reports whether it was not null; nothing is opened, unlike
        /// Tekla, which opens the drawing in the drawing editor.
        /// </summary>
        public bool SetActiveDrawing(Drawing drawing)
        {
            active = drawing;
            return drawing != null;
        }

        /// <summary>
        /// Only clears the recorded drawing, unlike Tekla, which closes the drawing open in the
        /// drawing editor.
        /// </summary>
        public bool CloseActiveDrawing()
        {
            bool wasOpen = active != null;
            active = null;
            return wasOpen;
        }
    }

    public class DrawingEnumerator : ItemEnumerator<Drawing>
    {
        internal DrawingEnumerator(IEnumerable<Drawing> drawings) : base(drawings) { }
    }

    public class DrawingObjectEnumerator : ItemEnumerator<DrawingObject>
    {
        internal DrawingObjectEnumerator(IEnumerable<DrawingObject> objects) : base(objects) { }
    }

    public abstract class Drawing
    {
        private readonly Identifier identifier = new Identifier();
        private readonly ContainerView sheet;

        public string Name { get; set; }
        public string Title1 { get; set; }

        protected Drawing()
        {
            sheet = new ContainerView(this);
        }

        public Identifier GetIdentifier() => identifier;

        public ContainerView GetSheet() => sheet;

        public bool Insert()
        {
            identifier.ID = Model.Model.NextId();
            identifier.GUID = Guid.NewGuid();
            DrawingHandler.Drawings.Add(this);
            return true;
        }
    }

    public class GADrawing : Drawing { }

    public class AssemblyDrawing : Drawing
    {
        public int SheetNumber { get; set; }
    }

    public class SinglePartDrawing : Drawing
    {
        public int SheetNumber { get; set; }
    }

    public class CastUnitDrawing : Drawing
    {
        public int SheetNumber { get; set; }
    }

    public abstract class DrawingObject
    {
        private readonly Identifier identifier = new Identifier(0);
        internal ViewBase Owner;

        /// <summary>
        /// Every drawing object in this stub carries ID 0, so identifiers cannot tell drawing
        /// objects apart, unlike Tekla, where each drawing object has its own.
        /// </summary>
        public Identifier GetIdentifier() => identifier;

        public ViewBase GetView() => Owner;
    }

    public abstract class ViewBase : DrawingObject
    {
        private readonly List<DrawingObject> objects = new List<DrawingObject>();

        public Point Origin { get; set; } = new Point();

        // Stand-in setting: the box the view covers.
        private AABB BoundingBox { get; set; } = new AABB(new Point(), new Point());

        public DrawingObjectEnumerator GetAllObjects(Type type) => GetAllObjects(new[] { type });

        public DrawingObjectEnumerator GetAllObjects(Type[] types)
        {
            return new DrawingObjectEnumerator(objects.Where(o => types.Any(t => t.IsInstanceOfType(o))));
        }

        public DrawingObjectEnumerator GetAllViews() => GetAllObjects(typeof(View));

        public virtual Drawing GetDrawing() => Owner?.GetDrawing();

        /// <summary>
        /// Always a zero-size box at the origin in this stub, unlike Tekla, which gives the area
        /// the view covers.
        /// </summary>
        public AABB GetAxisAlignedBoundingBox() => BoundingBox;

        internal virtual Point ToSheet(Point p) => p;

        internal virtual Point FromSheet(Point p) => p;
    }

    public class ContainerView : ViewBase
    {
        private readonly Drawing drawing;

        internal ContainerView(Drawing drawing)
        {
            this.drawing = drawing;
        }

        public override Drawing GetDrawing() => drawing;
    }

    public class View : ViewBase
    {
        public enum ViewTypes { UnknownViewType, FrontView, BackView, PlanView, SlabEdgeView, SlabEdgeLayoutView }

        public class ViewAttributes
        {
            public double Scale { get; set; } = 1;
            public ViewMarkTagsAttributes TagsAttributes { get; set; } = new ViewMarkTagsAttributes();
        }

        public class ViewMarkTagsAttributes : GenericAttributesBase { }

        public ViewTypes ViewType { get; set; }
        public string Name { get; set; }
        public CoordinateSystem DisplayCoordinateSystem { get; set; } = new CoordinateSystem();
        public CoordinateSystem ViewCoordinateSystem { get; set; } = new CoordinateSystem();
        public ViewAttributes Attributes { get; set; } = new ViewAttributes();

        // A view's own coordinates are model units, drawn on its sheet at 1:Scale from its origin.
        internal override Point ToSheet(Point p)
        {
            return new Point(Origin.X + p.X / Attributes.Scale, Origin.Y + p.Y / Attributes.Scale, Origin.Z + p.Z / Attributes.Scale);
        }

        internal override Point FromSheet(Point p)
        {
            return new Point((p.X - Origin.X) * Attributes.Scale, (p.Y - Origin.Y) * Attributes.Scale, (p.Z - Origin.Z) * Attributes.Scale);
        }
    }

    public class GenericAttributesBase
    {
        public MarkTag TagA1 { get; } = new MarkTag();
        public MarkTag TagA2 { get; } = new MarkTag();
        public MarkTag TagA3 { get; } = new MarkTag();
        public MarkTag TagA4 { get; } = new MarkTag();
        public MarkTag TagA5 { get; } = new MarkTag();
    }

    public class MarkTag
    {
        public ContainerElement TagContent { get; } = new ContainerElement();
    }

    public class SectionMarkBase : DrawingObject
    {
        public class SectionMarkTagsAttributes : GenericAttributesBase { }

        public class SectionMarkAttributes
        {
            public SectionMarkTagsAttributes TagsAttributes { get; set; } = new SectionMarkTagsAttributes();
            public double LineWidthOffsetLeft { get; set; }
            public double LineWidthOffsetRight { get; set; }
            public double LineLengthOffset { get; set; }
        }

        public Point LeftPoint { get; set; } = new Point();
        public Point RightPoint { get; set; } = new Point();
        public SectionMarkAttributes Attributes { get; set; } = new SectionMarkAttributes();
    }

    public class SectionMark : SectionMarkBase { }

    public class DetailMarkTagsAttributes : GenericAttributesBase { }

    public class DetailMark : DrawingObject
    {
        public class DetailMarkAttributes
        {
            public DetailMarkTagsAttributes TagsAttributes { get; set; } = new DetailMarkTagsAttributes();
        }

        public Point LabelPoint { get; set; } = new Point();
        public DetailMarkAttributes Attributes { get; set; } = new DetailMarkAttributes();
    }

    public class Frame
    {
        // Stand-in setting: the box the frame covers.
        private AABB BoundingBox { get; set; } = new AABB(new Point(), new Point());

        /// <summary>
        /// Always a zero-size box at the origin in this stub, unlike Tekla, which gives the area
        /// the mark's frame covers.
        /// </summary>
        public AABB GetAxisAlignedBoundingBox() => BoundingBox;
    }

    public class ContainerElement : IEnumerable
    {
        // Stand-in setting: the elements the container holds.
        private List<object> Elements { get; } = new List<object>();

        public Frame Frame { get; } = new Frame();

        /// <summary>
        /// Yields nothing, since nothing fills the list, unlike Tekla, where a mark's tag content
        /// holds its text and property elements.
        /// </summary>
        public IEnumerator GetEnumerator() => Elements.GetEnumerator();
    }

    public class PropertyElement
    {
        public class PropertyElementType
        {
            internal PropertyElementType(int propertyType)
            {
                PropertyType = propertyType;
            }

            internal int PropertyType { get; }
        }

        public PropertyElementType PropertyType { get; }
        public string Value { get; set; }

        public PropertyElement(int propertyType, string value)
        {
            PropertyType = new PropertyElementType(propertyType);
            Value = value;
        }
    }

    public class Hideable
    {
        public bool IsHidden { get; set; }
    }

    public class ModelObject : DrawingObject
    {
        public Hideable Hideable { get; } = new Hideable();
    }

    public class Grid : ModelObject
    {
        // Stand-in setting: the grid's lines and other parts.
        private List<DrawingObject> Objects { get; } = new List<DrawingObject>();

        /// <summary>
        /// Always yields nothing in this stub, since no objects are ever added, unlike Tekla, which
        /// returns the grid's lines and related objects.
        /// </summary>
        public DrawingObjectEnumerator GetObjects(Type[] types)
        {
            return new DrawingObjectEnumerator(Objects.Where(o => types.Any(t => t.IsInstanceOfType(o))));
        }
    }

    public class GridLabel
    {
        public Point OffsetGridPoint { get; set; } = new Point();
        public string GridLabelText { get; set; }
    }

    public class GridLine : ModelObject
    {
        public GridLabel StartLabel { get; } = new GridLabel();
        public GridLabel EndLabel { get; } = new GridLabel();
    }
}

namespace Tekla.Structures.Drawing.Tools
{
    public static class DrawingCoordinateConverter
    {
        public static Point Convert(ViewBase from, ViewBase to, Point point) => to.FromSheet(from.ToSheet(point));
    }
}

namespace Tekla.Structures.Drawing.UI
{
    internal class DrawingUI { }
}

namespace Tekla.Structures.DrawingInternal
{
    internal class DrawingInternal { }
}

namespace Tekla.Structures.Framework
{
    internal class Framework { }
}
