using System.Collections.Generic;
using static LANNOLOR.MHydro.CatchmentDelineation.Data.DirectionRaster;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    // The lakes: depressions that are not filled, and gap-filled undefined areas
    public class LakeRaster : BaseRaster
    {
        // Lake number of each cell (0: no lake), outlet cell of lake k at k - 1,
        // and for each lake cell the direction out of its lake
        internal readonly int[] LakeNo;
        internal readonly List<int> Outlets;
        internal readonly directionEnum[] OutDirections;

        public LakeRaster(BaseRaster geometry, int[] lakeNo, List<int> outlets, directionEnum[] outDirections) : base(geometry)
        {
            LakeNo = lakeNo;
            Outlets = outlets;
            OutDirections = outDirections;
        }

        public bool LakesTraced { get; set; }

        public bool IsLake(int ix, int iy)
        {
            return IsInside(ix, iy) && LakeNo[ix + iy * nx] > 0;
        }

        public bool IsOutlet(int ix, int iy)
        {
            return IsLake(ix, iy) && Outlets[LakeNo[ix + iy * nx] - 1] == ix + iy * nx;
        }

        // Moves to the outlet of the lake that holds the cell
        public void GetOutlet(int ix, int iy, ref int ixOutlet, ref int iyOutlet)
        {
            if (IsLake(ix, iy) == false)
                return;
            int outlet = Outlets[LakeNo[ix + iy * nx] - 1];
            ixOutlet = outlet % nx;
            iyOutlet = outlet / nx;
        }

        // Towards the neighbour out of the lake that lies lowest on the filled surface; from the outlet that is the spill path.
        // noFlow where every neighbour is in the lake
        public directionEnum GetStepestDescentDirectionOutOfLake(int ix, int iy)
        {
            return IsLake(ix, iy) ? OutDirections[ix + iy * nx] : directionEnum.noFlow;
        }
    }
}
