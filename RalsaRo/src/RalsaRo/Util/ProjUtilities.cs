/*
 * Converts points between WGS84 longitude/latitude and an EPSG coordinate system through a
 * caller-supplied proj4 reprojection function, then applies a grid-based correction when the
 * system has a grid. FromWSG84 reprojects and then adds an offset taken from the grid's
 * GridFromWSG84 table. ToWSG84 optionally reorders the axes, subtracts an offset taken from the
 * GridToWSG84 table, and then reprojects. The offset is found by locating the grid cell around the
 * point with GetCornerValues and bilinearly interpolating the offsets stored at its four corner
 * nodes. Grid nodes are read through GetTile on each call, and the class keeps no state.
 */
using RalsaRo.Geometry2D;
using System;
using System.Linq;

namespace RalsaRo.Util
{
    internal class ProjUtilities
    {
        /// <summary>
        /// proj4 definition of the WGS84 geographic system, passed as the source or target
        /// definition to the reprojection callback.
        /// </summary>
        public static readonly string wsg84Code = "+proj=longlat +datum=WGS84 +no_defs";
        /// <summary>
        /// The callback receives the coordinate pair, the source definition and the target
        /// definition, and returns the converted pair.
        /// </summary>
        public static Double2 FromWSG84(EPSGCoordinateSystemEntry coordinateSystem, double lon, double lat, Func<double[], string, string, double[]> proj4Reproject)
        {
            double[] before = new double[] { lon, lat };
            double[] after = proj4Reproject(before, wsg84Code, coordinateSystem.Code);
            
            
            Double2 result = new Double2(after[0], after[1]);
            
            if (coordinateSystem.HasGrid)
            {
                // The offset is interpolated at the input lon/lat, not at the reprojected result.
                Double2 offset = ComputeOffset(coordinateSystem.Grid, lon, lat, true);
                result.X += offset.X;
                result.Y += offset.Y;
            }

            return result;
        }

        public static Double2 ToWSG84(EPSGCoordinateSystemEntry coordinateSystem, double x, double y, bool correctXY, Func<double[], string, string, double[]> proj4Reproject)
        {
            // Result is always in md axis order, proj4 gives us lat/lon
            double[] xy = correctXY ? GetCorrectedXY(coordinateSystem, x, y) : new double[] { x, y };

            if (coordinateSystem.HasGrid)
            {
                // The offset lookup uses the incoming x and y, not the possibly reordered xy pair.
                Double2 offset = ComputeOffset(coordinateSystem.Grid, x, y, false);
                // Yes, this is supposed to be MINUS and not PLUS.
                xy[0] -= offset.X;
                xy[1] -= offset.Y;
            }

            // The two output components are swapped when building the returned Double2.
            double[] wsg84 = proj4Reproject(xy, coordinateSystem.Code, wsg84Code);
            // lon, lat 
            return new Double2(wsg84[1], wsg84[0]);
        }

        private static double[] GetCorrectedXY(EPSGCoordinateSystemEntry coordinateSystem, double x, double y)
        {
            // Only EastNorth and WestSouth swap the pair; NorthEast, GeocentricXY, SouthWest and
            // any other order pass x and y through unchanged.
            switch (coordinateSystem.AxisOrder)
            {
                case EPSGAxisOrder.NorthEast:
                    return new double[] { x, y };
                case EPSGAxisOrder.EastNorth:
                    return new double[] { y, x };
                case EPSGAxisOrder.GeocentricXY:
                    return new double[] { x, y };
                case EPSGAxisOrder.SouthWest:
                    return new double[] { x, y };
                case EPSGAxisOrder.WestSouth:
                    return new double[] { y, x };
                default:
                    return new double[] { x, y };
            }
        }

        private static Double2 ComputeOffset(EPSGGrid grid, double x, double y, bool useLatLon)
        {
            // The nodes at indices (0,0) and (Width-1, Height-1) are taken as opposite corners of
            // the grid's extent. The comparisons are strict, so a point on or beyond the extent's
            // edges gets a zero offset.
            Tile minTile = GetTile(grid, 0, 0, useLatLon);
            Tile maxTile = GetTile(grid, grid.Width-1, grid.Height-1, useLatLon);
            if (Math.Max(minTile.Value.X, maxTile.Value.X) <= x || Math.Min(minTile.Value.X, maxTile.Value.X) >= x ||
                Math.Max(minTile.Value.Y, maxTile.Value.Y) <= y || Math.Min(minTile.Value.Y, maxTile.Value.Y) >= y)
            {
                // No need to compute offset
                return new Double2(0, 0);
            }
            BBox bBox = GetCornerValues(grid, x, y, useLatLon);
            // Corners are tile1 (MaxX,MaxY), tile2 (MinX,MaxY), tile3 (MaxX,MinY) and tile4
            // (MinX,MinY), the layout BilinearInterpolation expects.
            Tile tile1 = GetTile(grid, bBox.MaxX, bBox.MaxY, useLatLon);
            Tile tile2 = GetTile(grid, bBox.MinX, bBox.MaxY, useLatLon);
            Tile tile3 = GetTile(grid, bBox.MaxX, bBox.MinY, useLatLon);
            Tile tile4 = GetTile(grid, bBox.MinX, bBox.MinY, useLatLon);

            return BilinearInterpolation(x, y, tile1, tile2, tile3, tile4);
        }

        private static Double2 BilinearInterpolation(double x, double y, Tile tile1, Tile tile2, Tile tile3, Tile tile4)
        {
            // First interpolates by Y between tile2 and tile1, and between tile4 and tile3.
            // Example: with tile2.Value.Y = 0, tile1.Value.Y = 10 and y = 2.5, tile1's offset gets
            // weight 0.25 and tile2's gets 0.75.
            double leftOffsetX = (tile1.Value.Y - y) / (tile1.Value.Y - tile2.Value.Y) * tile2.Offset.X + (y - tile2.Value.Y) / (tile1.Value.Y - tile2.Value.Y) * tile1.Offset.X;
            double leftOffsetY = (tile1.Value.Y - y) / (tile1.Value.Y - tile2.Value.Y) * tile2.Offset.Y + (y - tile2.Value.Y) / (tile1.Value.Y - tile2.Value.Y) * tile1.Offset.Y;
            double rightOffsetX = (tile3.Value.Y - y) / (tile3.Value.Y - tile4.Value.Y) * tile4.Offset.X + (y - tile4.Value.Y) / (tile3.Value.Y - tile4.Value.Y) * tile3.Offset.X;
            double rightOffsetY = (tile3.Value.Y - y) / (tile3.Value.Y - tile4.Value.Y) * tile4.Offset.Y + (y - tile4.Value.Y) / (tile3.Value.Y - tile4.Value.Y) * tile3.Offset.Y;

            // Then blends the two results by X. Each X weight averages the fractions measured
            // between tile2 and tile4 and between tile1 and tile3, and the left and right weights
            // sum to 1.
            double offsetX = ((tile4.Value.X - x) / (tile4.Value.X - tile2.Value.X) + (tile3.Value.X - x) / (tile3.Value.X - tile1.Value.X)) / 2.0 * leftOffsetX + ((x - tile2.Value.X) / (tile4.Value.X - tile2.Value.X) + (x - tile1.Value.X) / (tile3.Value.X - tile1.Value.X)) / 2.0 * rightOffsetX;
            double offsetY = ((tile4.Value.X - x) / (tile4.Value.X - tile2.Value.X) + (tile3.Value.X - x) / (tile3.Value.X - tile1.Value.X)) / 2.0 * leftOffsetY + ((x - tile2.Value.X) / (tile4.Value.X - tile2.Value.X) + (x - tile1.Value.X) / (tile3.Value.X - tile1.Value.X)) / 2.0 * rightOffsetY;
            return new Double2(offsetX, offsetY);
        }

        /// <summary>
        /// Grid indices of one cell. MinX/MaxX are the first index passed to GetTile, and MinY/MaxY
        /// the second.
        /// </summary>
        private struct BBox
        {
            public int MinX, MinY;
            public int MaxX, MaxY;
        }

        /// <summary>
        /// Finds the cell around the target in three stages. Two binary searches pick a node near
        /// the target, and neighbour checks pick the adjacent index on each axis that brackets it.
        /// A walk then shifts the cell until no edge test is negative.
        /// </summary>
        private static BBox GetCornerValues(EPSGGrid grid, double targetX, double targetY, bool useLatLon)
        {
            double left = 0;
            double right = grid.Height - 1;
            double top = 0;
            double bottom = grid.Width - 1;
            int j = 0;
            int i = 0;
            Tile tile = new Tile();
            Tile neighbourTile = new Tile();

            // Searches the first index j along i = 0 over 0..Width-1. It moves to larger j while
            // the node's Y exceeds targetY.
            while (top < bottom)
            {
                j = (int)Math.Floor((top + bottom) / 2.0);
                tile = GetTile(grid, j, i, useLatLon);
                if (tile.Value.Y > targetY)
                {
                    top = j + 1;
                }
                else
                {
                    bottom = j - 1;
                }
            }
            j = (int)Math.Floor((top + bottom) / 2.0);
            // Coming adjacent to that point eliminates the case where the point to be found lays at the square, which cannot be interpolated properly
            while (left < right)
            {
                // Same search over the second index i within row j, over 0..Height-1, comparing X
                // with targetX.
                i = (int)Math.Floor((left + right) / 2.0);
                tile = GetTile(grid, j, i, useLatLon);
                if (tile.Value.X > targetX)
                {
                    left = i + 1;
                }
                else
                {
                    right = i - 1;
                }
            }
            i = (int)Math.Floor((left + right) / 2.0);

            BBox boundingBox = new BBox();

            tile = GetTile(grid, j, i, useLatLon);
            // A neighbour brackets the target when the target lies between the neighbour's
            // coordinate and the node's coordinate, inclusive. If both neighbours on an axis
            // bracket it, the later check overwrites the earlier one. An axis with no bracketing
            // neighbour keeps the default indices 0 and 0.
            if (i > 0)
            {
                neighbourTile = GetTile(grid, j, i - 1, useLatLon);
                if (((tile.Value.X >= targetX) && (targetX >= neighbourTile.Value.X)) ||
                    ((tile.Value.X <= targetX) && (targetX <= neighbourTile.Value.X)))
                {
                    boundingBox.MinY = i - 1;
                    boundingBox.MaxY = i;
                }
            }
            if (i < grid.Height - 1)
            {
                neighbourTile = GetTile(grid, j, i + 1, useLatLon);
                if (((tile.Value.X >= targetX) && (targetX >= neighbourTile.Value.X)) ||
                    ((tile.Value.X <= targetX) && (targetX <= neighbourTile.Value.X)))
                {
                    boundingBox.MinY = i;
                    boundingBox.MaxY = i + 1;
                }
            }
            if (j > 0)
            {
                neighbourTile = GetTile(grid, j - 1, i, useLatLon);
                if (((tile.Value.Y >= targetY) && (targetY >= neighbourTile.Value.Y)) ||
                    ((tile.Value.Y <= targetY) && (targetY <= neighbourTile.Value.Y)))
                {
                    boundingBox.MinX = j - 1;
                    boundingBox.MaxX = j;
                }
            }
            if (j < grid.Width - 1)
            {
                neighbourTile = GetTile(grid, j + 1, i, useLatLon);
                if (((tile.Value.Y >= targetY) && (targetY >= neighbourTile.Value.Y)) ||
                    ((tile.Value.Y <= targetY) && (targetY <= neighbourTile.Value.Y)))
                {
                    boundingBox.MinX = j;
                    boundingBox.MaxX = j + 1;
                }
            }

            // Each pass tests the target against the cell's four edges and shifts the whole cell
            // one index toward the first edge whose test is negative. Outside the MinX edge lowers
            // the X indices, and outside the MaxY edge raises the Y indices. The loop ends when no
            // test is negative.
            Double2 targetPoint = new Double2(targetX, targetY);
            while (true)
            {
                Tile tile1 = GetTile(grid, boundingBox.MaxX, boundingBox.MaxY, useLatLon);
                Tile tile2 = GetTile(grid, boundingBox.MinX, boundingBox.MaxY, useLatLon);
                Tile tile3 = GetTile(grid, boundingBox.MaxX, boundingBox.MinY, useLatLon);
                Tile tile4 = GetTile(grid, boundingBox.MinX, boundingBox.MinY, useLatLon);

                if (GetAreaOfTiles(tile2, tile4, targetPoint) < 0)
                {
                    --boundingBox.MinX;
                    --boundingBox.MaxX;
                }
                else if (GetAreaOfTiles(tile4, tile3, targetPoint) < 0)
                {
                    --boundingBox.MinY;
                    --boundingBox.MaxY;
                }
                else if (GetAreaOfTiles(tile3, tile1, targetPoint) < 0)
                {
                    ++boundingBox.MinX;
                    ++boundingBox.MaxX;
                }
                else if (GetAreaOfTiles(tile1, tile2, targetPoint) < 0)
                {
                    ++boundingBox.MinY;
                    ++boundingBox.MaxY;
                }
                else
                {
                    break;
                }
            }

            return boundingBox;
        }

        /// <summary>
        /// Returns Double2.Cross of the edge vector (tile1 minus tile2) and the vector from tile2
        /// to the target. GetCornerValues reads a negative value as the target lying outside that
        /// edge.
        /// </summary>
        private static double GetAreaOfTiles(Tile tile1, Tile tile2, Double2 targetPoint)
        {
            Double2 d = tile1.Value - tile2.Value;
            Double2 dQP = targetPoint - tile2.Value;
            return Double2.Cross(d, dQP);
        }

        /// <summary>
        /// One grid node: Value holds its coordinates and Offset holds the correction stored there.
        /// </summary>
        private struct Tile
        {
            public Double2 Offset;
            public Double2 Value;
        }

        /// <summary>
        /// Nodes are stored row by row with Width per row, so (i, j) maps to element Width*j + i.
        /// useLatLon selects the from-WGS84 table; otherwise the to-WGS84 table is used.
        /// </summary>
        private static Tile GetTile(EPSGGrid grid, int i, int j, bool useLatLon)
        {
            var tile = useLatLon ? grid.GridFromWSG84[grid.Width * j + i] : grid.GridToWSG84[grid.Width * j + i];
            return new Tile()
            {
                Offset = new Double2(tile.OffsetX, tile.OffsetY),
                Value = new Double2(tile.x, tile.y),
            };
        }
    }
}
