using System;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    // A position in pixel coordinates: cell (ix, iy) covers [ix, ix + 1) x [iy, iy + 1)
    public class Pixel
    {
        public double ix;
        public double iy;

        public Pixel(double ix, double iy)
        {
            this.ix = ix;
            this.iy = iy;
        }

        // The cell that holds the pixel
        public int FloorX
        {
            get { return (int)Math.Floor(ix); }
        }

        public int FloorY
        {
            get { return (int)Math.Floor(iy); }
        }
    }
}
