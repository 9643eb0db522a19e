/*
 * Holds the elevation raster and the rasters derived from it, and builds, saves and reloads them.
 * CreateDerivedRaster runs a priority flood over the elevations, gives each reached cell a flow
 * direction on the filled surface, then groups cells under that surface into lakes, each with an
 * outlet and exit directions. Save reads the direction and lake rasters, so CreateDerivedRaster
 * has to run first. The file constructor reads back the fields Save writes, in the same order,
 * while branches and catchments start empty. Progress goes out through PreProcessEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LANNOLOR.Solutions.GISManager.Interfaces;
using static LANNOLOR.MHydro.CatchmentDelineation.Data.DirectionRaster;

namespace LANNOLOR.MHydro.CatchmentDelineation.Data
{
    // The rasters and features that the delineation works on
    public class DelineationData
    {
        public enum DerivedRasterTypeEnum
        {
            PFD // flow directions and lakes by priority flood
        }

        public event Action<DelineationEventInfo> PreProcessEvent;

        public ElevationRaster ElevationRaster { get; private set; }
        /// <summary>
        /// Null until CreateDerivedRaster runs or the data is read from a file, as is LakeRaster.
        /// </summary>
        public DirectionRaster DirectionRaster { get; private set; }
        public LakeRaster LakeRaster { get; private set; }
        public BranchRaster BranchRaster { get; private set; }
        public CatchmentRaster CatchmentRaster { get; private set; }
        public List<IBaseFeature> BranchFeatures { get; } = new List<IBaseFeature>();

        // Catchment number to catchment id
        public Hashtable CatchmentIdHash { get; } = new Hashtable();

        /// <summary>
        /// The direction and lake rasters stay null here. CatchmentRaster reads ElevationRaster
        /// from this object for its geometry, so ElevationRaster is set first.
        /// </summary>
        public DelineationData(ElevationRaster dem)
        {
            ElevationRaster = dem;
            BranchRaster = new BranchRaster(dem);
            CatchmentRaster = new CatchmentRaster(this);
        }

        // Opens a file written by Save
        public DelineationData(string filename)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(filename)))
            {
                // Arguments are evaluated left to right, so the five values are read in the order
                // Save writes them: nx, ny, X0, Y0, CellSize.
                BaseRaster geometry = new BaseRaster(reader.ReadInt32(), reader.ReadInt32(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                float delVal = reader.ReadSingle();
                int n = geometry.nx * geometry.ny;
                float[] values = new float[n];
                directionEnum[] directions = new directionEnum[n];
                int[] lakeNo = new int[n];
                directionEnum[] outDirections = new directionEnum[n];
                // Each cell holds four interleaved fields, matching Save's loop: the elevation as
                // a float, the direction as a byte, the lake number as an int and the exit
                // direction as a byte.
                for (int i = 0; i < n; i++)
                {
                    values[i] = reader.ReadSingle();
                    directions[i] = (directionEnum)reader.ReadByte();
                    lakeNo[i] = reader.ReadInt32();
                    outDirections[i] = (directionEnum)reader.ReadByte();
                }
                // The outlet cell indices come after their count. The outlet at position k belongs
                // to lake number k + 1.
                List<int> outlets = new List<int>();
                for (int k = reader.ReadInt32(); k > 0; k--)
                    outlets.Add(reader.ReadInt32());

                // GapFilled is not written by Save, so here it is all false. The lakes it produced
                // are already stored in the lake numbers.
                ElevationRaster = new ElevationRaster(geometry.nx, geometry.ny, geometry.X0, geometry.Y0, geometry.CellSize, values, delVal);
                DirectionRaster = new DirectionRaster(geometry, directions);
                LakeRaster = new LakeRaster(geometry, lakeNo, outlets, outDirections);
            }
            // Built after ElevationRaster because CatchmentRaster reads it. Neither raster is
            // stored, so they start empty.
            BranchRaster = new BranchRaster(ElevationRaster);
            CatchmentRaster = new CatchmentRaster(this);
        }

        // Writes what the preprocessing computed
        public void Save(string filename)
        {
            // Needs DirectionRaster and LakeRaster, so CreateDerivedRaster or the file constructor
            // must have run. File.Create replaces an existing file.
            ElevationRaster dem = ElevationRaster;
            using (BinaryWriter writer = new BinaryWriter(File.Create(filename)))
            {
                writer.Write(dem.nx);
                writer.Write(dem.ny);
                writer.Write(dem.X0);
                writer.Write(dem.Y0);
                writer.Write(dem.CellSize);
                writer.Write(dem.DelVal);
                for (int i = 0; i < dem.nx * dem.ny; i++)
                {
                    // Cells go row by row from the south-west: index i is column i % nx, row i /
                    // nx.
                    writer.Write(dem.GetZValue(i % dem.nx, i / dem.nx));
                    writer.Write((byte)DirectionRaster.GetDirection(i % dem.nx, i / dem.nx));
                    writer.Write(LakeRaster.LakeNo[i]);
                    writer.Write((byte)LakeRaster.OutDirections[i]);
                }
                writer.Write(LakeRaster.Outlets.Count);
                foreach (int outlet in LakeRaster.Outlets)
                    writer.Write(outlet);
            }
        }

        // 0 where the id is not there
        public int GetCatchmentNumberById(string id)
        {
            // A linear scan. When several numbers share the id, the table's enumeration order
            // decides which one is returned. 0 is never a catchment number, because
            // CatchmentRaster numbers from 1.
            foreach (DictionaryEntry entry in CatchmentIdHash)
            {
                if (entry.Value as string == id)
                    return (int)entry.Key;
            }
            return 0;
        }

        private void Report(string message, int value)
        {
            if (PreProcessEvent != null)
                PreProcessEvent(new DelineationEventInfo { ProgressBar_Message = message, ProgressBar_Value = value });
        }

        // Creates the direction and lake rasters from the elevation.
        // A priority flood from the edge and the undefined cells raises each depression to its spill level.
        public void CreateDerivedRaster(DerivedRasterTypeEnum derivedRasterType, bool useFill)
        {
            ElevationRaster dem = ElevationRaster;
            int nx = dem.nx;
            int n = nx * dem.ny;
            // level is the filled surface. order is the 1-based dequeue order, 0 if never reached.
            // from is -2 if unreached, -1 for a seed, else the index of the cell that reached it.
            float[] level = new float[n];
            int[] order = new int[n];
            int[] from = new int[n];
            Array.Fill(from, -2);

            // Seeds: defined cells at the edge or beside an undefined cell
            Report("Filling depressions", 10);
            // The priority is (level, enqueue count). Ties on a flat leave in the order they came
            // in, so a flat is walked outward from where the flood entered it.
            PriorityQueue<int, (float, int)> queue = new PriorityQueue<int, (float, int)>();
            int queued = 0;
            for (int i = 0; i < n; i++)
            {
                // HasNeighborsInAllDirections is false on the border and beside any undefined
                // cell, so the seeds are where water can leave.
                if (dem.IsDefined(i % nx, i / nx) && dem.HasNeighborsInAllDirections(i % nx, i / nx) == false)
                {
                    from[i] = -1;
                    level[i] = dem.GetZValue(i % nx, i / nx);
                    queue.Enqueue(i, (level[i], queued++));
                }
            }

            // Lowest first: each cell is reached from a cell around it and lies no lower than that on the filled surface
            int popped = 0;
            while (queue.TryDequeue(out int i, out _))
            {
                order[i] = ++popped;
                foreach (Pixel pixel in GetEightCompassDirectionPixels(new Pixel(i % nx, i / nx)))
                {
                    int j = pixel.FloorX + pixel.FloorY * nx;
                    // IsDefined is false outside the raster, so from[j] is only read for a real
                    // cell.
                    if (dem.IsDefined(pixel.FloorX, pixel.FloorY) && from[j] == -2)
                    {
                        from[j] = i;
                        // No cell lies below the cell that reached it. In the example DEM, pit
                        // cells (12,5) at 50 and (12,6) at 51 are reached from (12,4) at 54 and
                        // through (12,5), and both get level 54.
                        level[j] = Math.Max(dem.GetZValue(pixel.FloorX, pixel.FloorY), level[i]);
                        queue.Enqueue(j, (level[j], queued++));
                    }
                }
            }

            // Steepest descent on the filled surface; on a flat towards the cell it was reached from;
            // a seed without lower neighbours off the edge or into the undefined cell
            Report("Flow directions", 40);
            directionEnum[] directions = new directionEnum[n];
            for (int i = 0; i < n; i++)
            {
                // Only undefined cells are unreached. Every defined region touches the border or
                // an undefined cell, so it holds a seed.
                if (from[i] == -2)
                    continue;
                double steepest = 0;
                List<Pixel> pixels = GetEightCompassDirectionPixels(new Pixel(i % nx, i / nx));
                for (int k = 0; k < 8; k++)
                {
                    int j = pixels[k].FloorX + pixels[k].FloorY * nx;
                    bool defined = dem.IsDefined(pixels[k].FloorX, pixels[k].FloorY);
                    // Even k are N, E, S and W and odd k are diagonals, so the drop is divided by
                    // sqrt(2) there. An undefined or outside neighbour counts as slope 0.
                    double slope = defined ? (level[i] - level[j]) / (k % 2 == 0 ? 1 : Math.Sqrt(2)) : 0;
                    // The first strictly steepest neighbour in compass order wins. Without a
                    // downhill neighbour, a cell points to the cell that reached it, and a seed to
                    // an undefined or outside neighbour. So every reached cell gets a compass
                    // direction: (12,6) and (12,5), both at level 54, point S along that chain to
                    // (12,4).
                    if (slope > steepest || (steepest == 0 && (defined ? j == from[i] : from[i] == -1)))
                    {
                        steepest = slope;
                        directions[i] = EightCompassDirections[k];
                    }
                }
            }

            // Lakes: depressions where they are not filled, and gap-filled areas. The outlet is the lake cell
            // that the flood reached first; out of the lake leads the neighbour that the flood reached first
            Report("Lakes", 70);
            // With useFill, only gap-filled areas become lakes and depressions keep their
            // filled-surface directions. Without it, any cell whose level is above its elevation
            // is under water.
            bool IsLakeCell(int i)
            {
                return from[i] != -2 && (dem.GapFilled[i] || (useFill == false && level[i] > dem.GetZValue(i % nx, i / nx)));
            }
            int[] lakeNo = new int[n];
            List<int> outlets = new List<int>();
            directionEnum[] outDirections = new directionEnum[n];
            for (int i = 0; i < n; i++)
            {
                // An unnumbered lake cell starts a new lake, numbered by the outlet list's length.
                // The lake grows breadth-first over eight neighbours.
                if (lakeNo[i] > 0 || IsLakeCell(i) == false)
                    continue;
                List<int> lake = new List<int> { i };
                outlets.Add(i);
                lakeNo[i] = outlets.Count;
                for (int m = 0; m < lake.Count; m++)
                {
                    foreach (Pixel pixel in GetEightCompassDirectionPixels(new Pixel(lake[m] % nx, lake[m] / nx)))
                    {
                        int j = pixel.FloorX + pixel.FloorY * nx;
                        if (dem.IsInside(pixel.FloorX, pixel.FloorY) && lakeNo[j] == 0 && IsLakeCell(j))
                        {
                            lakeNo[j] = outlets.Count;
                            lake.Add(j);
                        }
                    }
                    // The outlet is the member dequeued first, which lies beside the spill point:
                    // (12,5) rather than (12,6) in the example.
                    if (order[lake[m]] < order[outlets[outlets.Count - 1]])
                        outlets[outlets.Count - 1] = lake[m];
                }

                foreach (int j in lake)
                {
                    // Lake cells give up their flow direction. noFlow remains where no defined
                    // neighbour lies outside this lake.
                    directions[j] = directionEnum.lake;
                    outDirections[j] = directionEnum.noFlow;
                    List<Pixel> pixels = GetEightCompassDirectionPixels(new Pixel(j % nx, j / nx));
                    int first = int.MaxValue;
                    for (int k = 0; k < 8; k++)
                    {
                        int jn = pixels[k].FloorX + pixels[k].FloorY * nx;
                        // The exit is the neighbour outside this lake that the flood dequeued
                        // first. For outlet (12,5) that is (12,4), so S.
                        if (dem.IsDefined(pixels[k].FloorX, pixels[k].FloorY) && lakeNo[jn] != lakeNo[j] && order[jn] < first)
                        {
                            first = order[jn];
                            outDirections[j] = EightCompassDirections[k];
                        }
                    }
                }
            }

            // Both replace any earlier rasters, so a rerun recomputes them from the current
            // elevations.
            DirectionRaster = new DirectionRaster(dem, directions);
            LakeRaster = new LakeRaster(dem, lakeNo, outlets, outDirections);
        }
    }
}
