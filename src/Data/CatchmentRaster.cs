using System;
using System.Collections.Generic;
using LANNOLOR.Solutions.GISManager.Common;
using static LANNOLOR.MHydro.CatchmentDelineation.Data.DirectionRaster;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    // The catchment number of each cell (0: none), and the outlet of each catchment
    public class CatchmentRaster : BaseRaster
    {
        private readonly DelineationData _delineationData;
        private readonly int[] _catchmentNo;
        private readonly Dictionary<int, int> _outlets = new Dictionary<int, int>();
        private int _lastCatchmentNo;

        public CatchmentRaster(DelineationData delineationData) : base(delineationData.ElevationRaster)
        {
            _delineationData = delineationData;
            _catchmentNo = new int[nx * ny];
        }

        public bool IsCatchment(int ix, int iy)
        {
            return GetCatchmentNumber(ix, iy) != 0;
        }

        public int GetCatchmentNumber(int ix, int iy)
        {
            return _catchmentNo[ix + iy * nx];
        }

        public void SetCatchmentNumber(int catchmentNo, int ix, int iy)
        {
            _catchmentNo[ix + iy * nx] = catchmentNo;
        }

        public List<Pixel> GetPixelsByCatchmentNo(int catchmentNo)
        {
            List<Pixel> pixels = new List<Pixel>();
            for (int i = 0; i < _catchmentNo.Length; i++)
            {
                if (_catchmentNo[i] == catchmentNo)
                    pixels.Add(new Pixel(i % nx, i / nx));
            }
            return pixels;
        }

        // null where the catchment has no outlet
        public Pixel GetOutletPixelByCatchmentNo(int catchmentNo)
        {
            int outlet;
            if (_outlets.TryGetValue(catchmentNo, out outlet) == false)
                return null;
            return new Pixel(outlet % nx, outlet / nx);
        }

        public bool IsCatchmentOutlet(Pixel pixel)
        {
            return IsInside(pixel.FloorX, pixel.FloorY) && _outlets.ContainsValue(pixel.FloorX + pixel.FloorY * nx);
        }

        // Frees the cells of the catchment and drops its outlet
        public void ClearCatchment(int catchmentNo)
        {
            for (int i = 0; i < _catchmentNo.Length; i++)
            {
                if (_catchmentNo[i] == catchmentNo)
                    _catchmentNo[i] = 0;
            }
            _outlets.Remove(catchmentNo);
        }

        // A new catchment of the cells that drain to the cell and are in no other catchment.
        // A lake drains to its outlet, and the outlet out of the lake
        public bool AddCatchmentFromDownstreamPixel(bool allowCatchmentOutletInLake, int ix, int iy, ref int catchmentNo)
        {
            DirectionRaster directionRaster = _delineationData.DirectionRaster;
            LakeRaster lakeRaster = _delineationData.LakeRaster;
            if (directionRaster.GetDirection(ix, iy) == directionEnum.undefined || (allowCatchmentOutletInLake == false && lakeRaster.IsLake(ix, iy)))
                return false;

            // The cells that drain to each cell, as linked lists
            int[] firstUpstream = new int[nx * ny];
            int[] nextUpstream = new int[nx * ny];
            Array.Fill(firstUpstream, -1);
            for (int i = 0; i < nx * ny; i++)
            {
                int jx = i % nx;
                int jy = i / nx;
                int kx = jx;
                int ky = jy;
                directionEnum dir = directionRaster.GetDirection(jx, jy);
                if (dir == directionEnum.lake && lakeRaster.IsOutlet(jx, jy) == false)
                    lakeRaster.GetOutlet(jx, jy, ref kx, ref ky);
                else
                    GoInDirection(jx, jy, dir == directionEnum.lake ? lakeRaster.GetStepestDescentDirectionOutOfLake(jx, jy) : dir, ref kx, ref ky);

                if (IsInside(kx, ky) && (kx != jx || ky != jy))
                {
                    nextUpstream[i] = firstUpstream[kx + ky * nx];
                    firstUpstream[kx + ky * nx] = i;
                }
            }

            catchmentNo = ++_lastCatchmentNo;
            _outlets[catchmentNo] = ix + iy * nx;

            // A cell in a lake takes in all that drains to the lake's outlet
            lakeRaster.GetOutlet(ix, iy, ref ix, ref iy);
            Stack<int> stack = new Stack<int>();
            stack.Push(ix + iy * nx);
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                if (_catchmentNo[i] == 0)
                    _catchmentNo[i] = catchmentNo;
                for (int j = firstUpstream[i]; j >= 0; j = nextUpstream[j])
                    stack.Push(j);
            }
            return true;
        }

        // A new catchment of the cells whose centre lies inside the polygons
        public void AddCatchment(WellKnownMultiPolygon catchmentShape, Point outletPoint, ref int catchmentNo)
        {
            catchmentNo = ++_lastCatchmentNo;
            Pixel outlet = MapToPixel(outletPoint);
            _outlets[catchmentNo] = outlet.FloorX + outlet.FloorY * nx;
            MarkPixelsInsidePolygon(catchmentShape, catchmentNo);
        }

        // Gives each cell whose centre lies inside the polygons the catchment number; the holes are left alone
        public void MarkPixelsInsidePolygon(WellKnownMultiPolygon catchmentShape, int catchmentNo)
        {
            foreach (WellKnownPolygon polygon in catchmentShape.Polygons)
            {
                for (int iy = 0; iy < ny; iy++)
                {
                    List<double> xs = Crossings(polygon.Rings, Y0 + (iy + 0.5) * CellSize);
                    for (int k = 0; k + 1 < xs.Count; k += 2)
                    {
                        for (int ix = Math.Max(0, (int)Math.Ceiling((xs[k] - X0) / CellSize - 0.5)); ix < nx && ix + 0.5 < (xs[k + 1] - X0) / CellSize; ix++)
                            SetCatchmentNumber(catchmentNo, ix, iy);
                    }
                }
            }
        }

        // The outline, along the cell edges, of the catchment that holds the cell: a polygon for each part,
        // with the cells that it encloses and are not its own as holes. null outside a catchment
        public WellKnownMultiPolygon GetCatchmentShapeFromPixelInsideCatchment(int ix, int iy)
        {
            int catchmentNo = GetCatchmentNumber(ix, iy);
            if (catchmentNo == 0)
                return null;

            // Cell edges with the catchment on their left: start corner and direction (0 east, 1 north, 2 west, 3 south)
            int[] dx = { 1, 0, -1, 0 };
            int[] dy = { 0, 1, 0, -1 };
            List<(int x, int y, int d)> edges = new List<(int x, int y, int d)>();
            for (int i = 0; i < nx * ny; i++)
            {
                int x = i % nx;
                int y = i / nx;
                if (_catchmentNo[i] != catchmentNo)
                    continue;
                for (int d = 0; d < 4; d++)
                {
                    // The neighbour across the side that an edge in direction d runs along
                    int sx = x + dy[d];
                    int sy = y - dx[d];
                    if (IsInside(sx, sy) == false || _catchmentNo[sx + sy * nx] != catchmentNo)
                        edges.Add((x + (d == 1 || d == 2 ? 1 : 0), y + (d >= 2 ? 1 : 0), d));
                }
            }

            // Join the edges into rings. Where two rings meet at a corner, turn left, so that parts touching at a corner stay apart
            HashSet<(int x, int y, int d)> open = new HashSet<(int x, int y, int d)>(edges);
            WellKnownMultiPolygon shape = new WellKnownMultiPolygon();
            List<long> areas = new List<long>();
            List<List<Point>> holes = new List<List<Point>>();
            List<Point> holeCells = new List<Point>();
            foreach ((int x, int y, int d) start in edges)
            {
                if (open.Contains(start) == false)
                    continue;
                List<(int x, int y, int d)> ring = new List<(int x, int y, int d)>();
                (int x, int y, int d) edge = start;
                long area = 0;
                do
                {
                    open.Remove(edge);
                    ring.Add(edge);
                    int xe = edge.x + dx[edge.d];
                    int ye = edge.y + dy[edge.d];
                    area += (long)edge.x * ye - (long)xe * edge.y;
                    foreach (int turn in new int[] { 1, 0, 3 })
                    {
                        (int x, int y, int d) next = (xe, ye, (edge.d + turn) % 4);
                        if (open.Contains(next) || next == start)
                        {
                            edge = next;
                            break;
                        }
                    }
                } while (edge != start);

                // Keep the corners
                List<Point> points = new List<Point>();
                for (int k = 0; k < ring.Count; k++)
                {
                    if (ring[k].d != ring[(k + ring.Count - 1) % ring.Count].d)
                        points.Add(new Point(X0 + ring[k].x * CellSize, Y0 + ring[k].y * CellSize));
                }
                points.Add(points[0]);

                // Counter-clockwise rings are outer rings; a hole keeps the centre of the own cell beside it
                if (area > 0)
                {
                    WellKnownPolygon polygon = new WellKnownPolygon();
                    polygon.Rings.Add(points);
                    shape.Polygons.Add(polygon);
                    areas.Add(area);
                }
                else
                {
                    holes.Add(points);
                    holeCells.Add(new Point(X0 + (start.x + 0.5 * (dx[start.d] - dy[start.d])) * CellSize, Y0 + (start.y + 0.5 * (dy[start.d] + dx[start.d])) * CellSize));
                }
            }

            // A hole belongs to the smallest outer ring around that cell
            for (int h = 0; h < holes.Count; h++)
            {
                int owner = -1;
                for (int k = 0; k < shape.Polygons.Count; k++)
                {
                    List<double> xs = Crossings(shape.Polygons[k].Rings.GetRange(0, 1), holeCells[h].Y);
                    if (xs.FindAll(x => x > holeCells[h].X).Count % 2 == 1 && (owner < 0 || areas[k] < areas[owner]))
                        owner = k;
                }
                shape.Polygons[owner].Rings.Add(holes[h]);
            }
            return shape;
        }

        // Sorted x where the rings cross the line at y
        private static List<double> Crossings(List<List<Point>> rings, double y)
        {
            List<double> xs = new List<double>();
            foreach (List<Point> ring in rings)
            {
                for (int k = 0; k + 1 < ring.Count; k++)
                {
                    Point p = ring[k];
                    Point q = ring[k + 1];
                    if ((p.Y > y) != (q.Y > y))
                        xs.Add(p.X + (y - p.Y) * (q.X - p.X) / (q.Y - p.Y));
                }
            }
            xs.Sort();
            return xs;
        }
    }
}
