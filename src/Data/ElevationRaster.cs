/*
 * Stores the elevations with a value marking undefined cells, and treats cells outside the raster
 * as undefined on every read. GapFillInternalUndefinedAreas writes into the array given to the
 * constructor and flags the cells it fills. CreateDerivedRaster turns those flagged cells into
 * lakes, so gap filling has to run before it.
 */
using System;
using System.Collections.Generic;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    // The digital elevation model; DelVal marks an undefined cell
    public class ElevationRaster : BaseRaster
    {
        private readonly float[] _values;
        public readonly float DelVal;

        // Cells filled by GapFillInternalUndefinedAreas: they are lakes
        internal readonly bool[] GapFilled;

        public ElevationRaster(int nx, int ny, double x0, double y0, double cellSize, float[] values, float delVal)
            : base(nx, ny, x0, y0, cellSize)
        {
            // The array is kept rather than copied, so gap filling also changes the caller's
            // array.
            _values = values;
            DelVal = delVal;
            GapFilled = new bool[nx * ny];
        }

        public float GetZValue(Pixel pixel)
        {
            return GetZValue(pixel.FloorX, pixel.FloorY);
        }

        // DelVal outside the raster
        public float GetZValue(int ix, int iy)
        {
            return IsInside(ix, iy) ? _values[ix + iy * nx] : DelVal;
        }

        public bool IsDefined(int ix, int iy)
        {
            // Outside the raster GetZValue returns DelVal, so this is false there.
            return GetZValue(ix, iy) != DelVal;
        }

        // True where all eight neighbours are inside and defined
        public bool HasNeighborsInAllDirections(int ix, int iy)
        {
            foreach (Pixel pixel in DirectionRaster.GetEightCompassDirectionPixels(new Pixel(ix, iy)))
            {
                if (IsDefined(pixel.FloorX, pixel.FloorY) == false)
                    return false;
            }
            return true;
        }

        // Each connected undefined area that does not touch the edge gets the lowest elevation around it
        public void GapFillInternalUndefinedAreas()
        {
            bool[] seen = new bool[nx * ny];
            for (int i = 0; i < nx * ny; i++)
            {
                // Each unseen undefined cell starts an area, grown breadth-first over its eight
                // neighbours.
                if (seen[i] || _values[i] != DelVal)
                    continue;

                seen[i] = true;
                List<int> area = new List<int> { i };
                bool touchesEdge = false;
                float zMin = float.MaxValue;
                for (int k = 0; k < area.Count; k++)
                {
                    int ix = area[k] % nx;
                    int iy = area[k] / nx;
                    touchesEdge |= ix == 0 || iy == 0 || ix == nx - 1 || iy == ny - 1;
                    foreach (Pixel pixel in DirectionRaster.GetEightCompassDirectionPixels(new Pixel(ix, iy)))
                    {
                        if (IsInside(pixel.FloorX, pixel.FloorY) == false)
                            continue;
                        int j = pixel.FloorX + pixel.FloorY * nx;
                        // Defined neighbours are never added to the area; they only give the rim
                        // height. For example, a hole ringed by 12, 15 and 20 gets 12.
                        if (_values[j] != DelVal)
                            zMin = Math.Min(zMin, _values[j]);
                        else if (seen[j] == false)
                        {
                            seen[j] = true;
                            area.Add(j);
                        }
                    }
                }

                // Areas touching the border stay undefined. Any other area has a defined cell
                // around it, so zMin is finite when it is written.
                if (touchesEdge)
                    continue;
                foreach (int j in area)
                {
                    _values[j] = zMin;
                    GapFilled[j] = true;
                }
            }
        }
    }
}
