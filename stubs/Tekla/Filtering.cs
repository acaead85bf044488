// Stands in for the Tekla Structures Open API (Tekla.Structures.dll, Filtering): filter expressions that the
// stand-in's model evaluates against the objects it holds.
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;

namespace Tekla.Structures.Filtering
{
    public abstract class Expression
    {
        internal abstract object ValueOf(ModelObject modelObject);
    }

    public abstract class FilterExpression
    {
        internal abstract bool Matches(ModelObject modelObject);
    }

    public enum NumericOperatorType { IS_EQUAL }

    public class NumericConstantFilterExpression : Expression
    {
        private readonly TeklaStructuresDatabaseTypeEnum value;

        public NumericConstantFilterExpression(TeklaStructuresDatabaseTypeEnum value)
        {
            this.value = value;
        }

        internal override object ValueOf(ModelObject modelObject) => value;
    }

    public class BinaryFilterExpression : FilterExpression
    {
        private readonly Expression left, right;

        public BinaryFilterExpression(Expression left, NumericOperatorType op, Expression right)
        {
            this.left = left;
            this.right = right;
        }

        /// <summary>
        /// The operator is ignored and values are always compared for equality, unlike Tekla, which
        /// applies the given operator.
        /// </summary>
        internal override bool Matches(ModelObject modelObject) => Equals(left.ValueOf(modelObject), right.ValueOf(modelObject));
    }

    public class BinaryFilterExpressionItem
    {
        internal readonly FilterExpression Expression;

        public BinaryFilterExpressionItem(FilterExpression expression)
        {
            Expression = expression;
        }
    }

    public class BinaryFilterExpressionCollection
    {
        private readonly List<BinaryFilterExpressionItem> items = new List<BinaryFilterExpressionItem>();

        public void Add(BinaryFilterExpressionItem item) => items.Add(item);

        internal bool Matches(ModelObject modelObject) => items.All(i => i.Expression.Matches(modelObject));
    }
}

namespace Tekla.Structures.Filtering.Categories
{
    public static class ObjectFilterExpressions
    {
        // The database type of an object: BEAM for parts of type Beam.
        public class Type : Expression
        {
            internal override object ValueOf(ModelObject modelObject)
            {
                // Gives BEAM for Beam and null for all else, unlike Tekla, which reports each
                // object's own type.
                return modelObject is Beam ? (object)TeklaStructuresDatabaseTypeEnum.BEAM : null;
            }
        }
    }
}
