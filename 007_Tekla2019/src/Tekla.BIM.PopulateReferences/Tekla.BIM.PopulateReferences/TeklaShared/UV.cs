using System;
using System.Dynamic;
using RalsaRo.Geometry3D;
using Tekla.Structures.Geometry3d;
using Base = Tekla.Structures.Geometry3d;

using Tekla.Structures.Datatype;
namespace TeklaShared.Common
{
    public class UV
    {
        private double u;
        private double v;

        internal double U
        {
            get => this.u;
        }

        internal double V
        {
            get => this.v;
        }


        public UV()
        {
        }

        public UV(double u, double v)
        {
            this.u = u;
            this.v = v;
        }

        public override string ToString()
        {
            return $"({this.u}, {this.v})";
        }

        public static UV operator *(double value, UV right)
        {
            if (right == null) throw new NullReferenceException();
            return right.Multiply(value);
        }

        public static UV operator *(UV left, double value)
        {
            if (left == null) throw new NullReferenceException();
            return left.Multiply(value);
        }

        public static UV operator -(UV left, UV right)
        {
            if (left == null) throw new ArgumentException();
            return right != null ? left.Subtract(right) : null;
        }

        public static UV operator +(UV left, UV right)
        {
            if (left == null) throw new ArgumentException();
            return right != null ? left.Add(right) : null;
        }
        private UV Subtract(UV right)
        {
            if (right == null) throw new ArgumentException();
            return new UV(this.u - right.U, this.v - right.V);
        }

        private UV Add(UV right)
        {
            if (right == null) throw new ArgumentException();
            return new UV(this.u + right.U, this.v + right.V);
        }

        private UV Multiply(double value)
        {
            var yy = this.v;
            return new UV(this.u * value, yy * value);
        }

        public void ToMeter()
        {
            this.v = MathUtils.ToMeter(this.v);
            this.u = MathUtils.ToMeter(this.u);
        }
    }
}
