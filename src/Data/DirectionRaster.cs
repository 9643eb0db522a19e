using System.Collections.Generic;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    // The flow direction of each cell
    public class DirectionRaster : BaseRaster
    {
        public enum directionEnum
        {
            undefined, noFlow, lake, N, NE, E, SE, S, SW, W, NW
        }

        public static readonly directionEnum[] EightCompassDirections =
        {
            directionEnum.N, directionEnum.NE, directionEnum.E, directionEnum.SE,
            directionEnum.S, directionEnum.SW, directionEnum.W, directionEnum.NW
        };

        // Steps of the eight compass directions, in their order
        private static readonly int[] _dx = { 0, 1, 1, 1, 0, -1, -1, -1 };
        private static readonly int[] _dy = { 1, 1, 0, -1, -1, -1, 0, 1 };

        private readonly directionEnum[] _directions;

        public DirectionRaster(BaseRaster geometry, directionEnum[] directions) : base(geometry)
        {
            _directions = directions;
        }

        // undefined outside the raster
        public directionEnum GetDirection(int ix, int iy)
        {
            return IsInside(ix, iy) ? _directions[ix + iy * nx] : directionEnum.undefined;
        }

        // Returns the direction of the cell and moves along it
        public directionEnum GoStepestDescent(int ix, int iy, ref int ixNew, ref int iyNew)
        {
            directionEnum dir = GetDirection(ix, iy);
            GoInDirection(ix, iy, dir, ref ixNew, ref iyNew);
            return dir;
        }

        // Moves one cell in a compass direction; any other direction stays
        public static void GoInDirection(int ix, int iy, directionEnum dir, ref int ixNew, ref int iyNew)
        {
            int k = dir - directionEnum.N;
            ixNew = k < 0 ? ix : ix + _dx[k];
            iyNew = k < 0 ? iy : iy + _dy[k];
        }

        // The eight neighbours, in the order of EightCompassDirections
        public static List<Pixel> GetEightCompassDirectionPixels(Pixel pixel)
        {
            List<Pixel> pixels = new List<Pixel>(8);
            for (int k = 0; k < 8; k++)
                pixels.Add(new Pixel(pixel.FloorX + _dx[k], pixel.FloorY + _dy[k]));
            return pixels;
        }
    }
}
