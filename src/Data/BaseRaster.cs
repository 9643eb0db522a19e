using LANNOLOR.Solutions.GISManager.Common;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    // The geometry that all rasters share: nx * ny cells of CellSize with the lower-left corner at (X0, Y0).
    // Cell (ix, iy) is stored at ix + iy * nx; iy grows northwards
    public class BaseRaster
    {
        public readonly int nx;
        public readonly int ny;
        public readonly double X0;
        public readonly double Y0;
        public readonly double CellSize;

        public BaseRaster(int nx, int ny, double x0, double y0, double cellSize)
        {
            this.nx = nx;
            this.ny = ny;
            X0 = x0;
            Y0 = y0;
            CellSize = cellSize;
        }

        public BaseRaster(BaseRaster geometry) : this(geometry.nx, geometry.ny, geometry.X0, geometry.Y0, geometry.CellSize)
        {
        }

        public Pixel MapToPixel(Point point)
        {
            return MapToPixel(point.X, point.Y);
        }

        public Pixel MapToPixel(double x, double y)
        {
            return new Pixel((x - X0) / CellSize, (y - Y0) / CellSize);
        }

        // The centre of the cell
        public Point PixelCoordToMapPoint(double ix, double iy)
        {
            return new Point(X0 + (ix + 0.5) * CellSize, Y0 + (iy + 0.5) * CellSize);
        }

        public bool IsInside(int ix, int iy)
        {
            return ix >= 0 && iy >= 0 && ix < nx && iy < ny;
        }
    }
}
