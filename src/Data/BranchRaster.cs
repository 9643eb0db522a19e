using System;
using System.Collections.Generic;
using LANNOLOR.Solutions.GISManager.Common;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    // The cells that the branches pass
    public class BranchRaster : BaseRaster
    {
        // Number of branches on each cell
        private readonly int[] _branchCount;

        public BranchRaster(BaseRaster geometry) : base(geometry)
        {
            _branchCount = new int[nx * ny];
        }

        public bool IsBranchPixel(int ix, int iy)
        {
            return IsInside(ix, iy) && _branchCount[ix + iy * nx] > 0;
        }

        // Flags (or unflags) every cell that the line passes. A cell stays a branch cell while a branch on it is left
        public void FlagBranchPixels(WellKnownLineString branchShape, bool flag)
        {
            HashSet<int> cells = new HashSet<int>();
            for (int k = 0; k < branchShape.Points.Count; k++)
            {
                Pixel a = MapToPixel(branchShape.Points[Math.Max(k - 1, 0)]);
                Pixel b = MapToPixel(branchShape.Points[k]);

                // Cut the segment where it crosses cell edges: each piece lies in one cell
                List<double> cuts = new List<double> { 0, 1 };
                AddCuts(cuts, a.ix, b.ix);
                AddCuts(cuts, a.iy, b.iy);
                cuts.Sort();
                for (int m = 0; m + 1 < cuts.Count; m++)
                {
                    if (cuts[m + 1] - cuts[m] < 1e-9)
                        continue;
                    double t = (cuts[m] + cuts[m + 1]) / 2;
                    int ix = (int)Math.Floor(a.ix + t * (b.ix - a.ix));
                    int iy = (int)Math.Floor(a.iy + t * (b.iy - a.iy));
                    if (IsInside(ix, iy))
                        cells.Add(ix + iy * nx);
                }
            }

            foreach (int i in cells)
                _branchCount[i] = flag ? _branchCount[i] + 1 : Math.Max(_branchCount[i] - 1, 0);
        }

        // Where the coordinate going from a to b crosses a whole number
        private static void AddCuts(List<double> cuts, double a, double b)
        {
            for (double c = Math.Ceiling(Math.Min(a, b)); c < Math.Max(a, b); c++)
                cuts.Add((c - a) / (b - a));
        }
    }
}
