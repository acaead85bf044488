/*
 * Declares option enums for polygon clipping and offsetting: boolean operation, subject or clip
 * role, fill rule, edge direction and side, end style and join style.
 */
using RalsaRo.Geometry2D;
using RalsaRo.Geometry3D;

namespace RalsaRo.DWG
{
	public enum ClipType
	{
		ctIntersection, ctUnion, ctDifference, ctXor
	};
	public enum PolyType
	{
		ptSubject,
		ptClip
	};


	/// <summary>
	/// Fill rules decide which regions count as inside, from the winding numbers of overlapping
	/// polygons.
	/// </summary>
	public enum PolyFillType
	{
		pftEvenOdd,
		pftNonZero,
		pftPositive,
		pftNegative
	}

	internal enum Direction
	{
		dRightToLeft,
		dLeftToRight,
	};

	internal enum EdgeSide
	{
		esLeft,
		esRight
	};


	public enum EndType
	{
		etClosedPolygon,
		etClosedLine,
		etOpenButt,
		etOpenSquare,
		etOpenRound
	};

	public enum JoinType
	{
		jtSquare,
		jtRound,
		jtMiter
	};
}
