// Plays the GIS application's part: builds an elevation model, prepares it, traces rivers and delineates catchments
using System;
using System.IO;
using System.Linq;
using LANNOLOR.MHydro.CatchmentDelineation.Data;
using LANNOLOR.MHydro.CatchmentDelineation.Engine;
using LANNOLOR.Solutions.GISManager.Common;

// 24 x 20 cells of 10 m: a valley running south along column 12, a side valley joining it from the east at row 10,
// and a closed depression in the main valley at rows 5 and 6
int nx = 24;
int ny = 20;
float[] z = new float[nx * ny];
for (int iy = 0; iy < ny; iy++)
{
    for (int ix = 0; ix < nx; ix++)
        z[ix + iy * nx] = Math.Min(50 + iy + 3 * Math.Abs(ix - 12), ix >= 12 ? 60 + ix - 12 + 3 * Math.Abs(iy - 10) : float.MaxValue);
}
z[12 + 5 * nx] = 50;
z[12 + 6 * nx] = 51;

DelineationEngine engine = new DelineationEngine(new ElevationRaster(nx, ny, 1000, 2000, 10, z, -9999));
engine.PreProcessEvent += info => Console.WriteLine("Preprocessing: " + info.ProgressBar_Message + " " + info.ProgressBar_Value);
engine.PrepareForDelineation(true, false);

// Save the preprocessed file and work on with an engine opened from it
string filename = Path.Combine(Path.GetTempPath(), "example.delineation");
engine.DelineationData.Save(filename);
engine = new DelineationEngine(filename);
Point Cell(int ix, int iy)
{
    return engine.DelineationData.ElevationRaster.PixelCoordToMapPoint(ix, iy);
}
string Text(Point point)
{
    return "(" + point.X + ", " + point.Y + ")";
}

WellKnownLineString traced = engine.TraceBranchFromUpstreamPoint(Cell(12, 19));
Console.WriteLine("Traced main river: " + traced.Points.Count + " points, " + string.Join(" ", traced.Points.Select(Text)));
engine.AddNewBranchFromUpStreamPoint(Cell(12, 19), "main", out WellKnownLineString main);
engine.AddNewBranchFromUpStreamPoint(Cell(23, 10), "side", out WellKnownLineString side);
Console.WriteLine("Side river: " + side.Points.Count + " points, ends at its junction " + Text(side.Points[side.Points.Count - 1]));

void Show(string name, WellKnownMultiPolygon shape)
{
    foreach (WellKnownPolygon polygon in shape.Polygons)
        Console.WriteLine(name + ": polygon of " + polygon.Rings.Count + " ring(s), outer ring " + string.Join(" ", polygon.Rings[0].Select(Text)));
}
engine.AddCatchmentFromDownstreamPoint(Cell(12, 1), "C1", false, out WellKnownMultiPolygon c1, out _, out _);
Show("Catchment C1", c1);
engine.AddCatchmentFromDownstreamPoint(Cell(14, 10), "C2", false, out WellKnownMultiPolygon c2, out string updatedId, out WellKnownMultiPolygon rest);
Show("Catchment C2, split from C1", c2);
Show("Catchment " + updatedId + " after the split", rest);
