using Tekla.Structures.Geometry3d;
using Base = Tekla.Structures.Geometry3d;

namespace TeklaShared.Common
{
    public class BoundingBoxUV
    {
        public UV Min { get; set; }
        public UV Max { get; set; }

        public BoundingBoxUV(Base.AABB boundingBox)
        {
            Min = new UV(boundingBox.MinPoint.X, boundingBox.MinPoint.Y);
            Max = new UV(boundingBox.MaxPoint.X, boundingBox.MaxPoint.Y);
        }

        public BoundingBoxUV(UV min, UV max)
        {
            this.Min = min;
            this.Max = max;
        }

        public void ToMeter()
        {
            this.Min = MathUtils.ToMeter(this.Min);
            this.Max = MathUtils.ToMeter(this.Max);
        }
    }
}
