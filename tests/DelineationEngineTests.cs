/*
 * Tests that run the delineation engine on small synthetic rasters. They check flow directions,
 * lakes, traced rivers, branch cells and catchments. Each test builds and prepares its own engine
 * from an elevation array, so no state is shared between tests. Most expectations are derived
 * rather than written out. Catchment tests compare the cells they get against the rivers traced
 * from every cell, and branch tests read the cells back from the branch raster. Cell helpers turn
 * cell indices into map points at cell centres, matching the raster's origin of (0, 0) and cell
 * size of 10.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.MHydro.CatchmentDelineation.Data;
using LANNOLOR.MHydro.CatchmentDelineation.Engine;
using LANNOLOR.Solutions.GISManager.Common;
using Xunit;
using static LANNOLOR.MHydro.CatchmentDelineation.Data.DirectionRaster;

public class DelineationEngineTests
{
    /// <summary>
    /// The no-data value given to every ElevationRaster here; GapFilledHoleIsLake shows such a cell
    /// stays undefined when gap filling is off.
    /// </summary>
    private const float DelVal = -9999;

    // 9 x 9 cells of 10 m: a valley running south along column 4, a side valley joining it from the east at row 5,
    // a closed depression at (4, 2) and (4, 3), a peak at (2, 6) and an undefined corner at (0, 8)
    private static float[] Valley()
    {
        // Cell i is (i % 9, i / 9). The main valley rises by 1 a row northwards and by 3 a column
        // away from column 4. The side valley only exists from column 4 east, and the lower of the
        // two wins. Example (6, 5): main 10 + 5 + 6 = 21, side 15 + 2 + 0 = 17, so 17.
        float[] z = new float[81];
        for (int i = 0; i < 81; i++)
            z[i] = Math.Min(10 + i / 9 + 3 * Math.Abs(i % 9 - 4), i % 9 >= 4 ? 15 + i % 9 - 4 + 3 * Math.Abs(i / 9 - 5) : float.MaxValue);
        // These sit below the 11 of (4, 1) and all other neighbours, so the pit is closed; (4, 1)
        // is its lowest way out.
        z[4 + 2 * 9] = 10;
        z[4 + 3 * 9] = 10.5f;
        // Well above its neighbours' 19 to 25, so nothing drains into this cell.
        z[2 + 6 * 9] = 40;
        // Index 72 is cell (0, 8).
        z[8 * 9] = DelVal;
        return z;
    }

    /// <summary>
    /// gapFill and useFill go to PrepareForDelineation in that order. The tests show useFill turns
    /// the depression into ordinary slope, and gapFill turns no-data cells into lake.
    /// </summary>
    private static DelineationEngine Prepared(float[] z, bool gapFill = true, bool useFill = false)
    {
        DelineationEngine engine = new DelineationEngine(new ElevationRaster(9, 9, 0, 0, 10, z, DelVal));
        engine.PrepareForDelineation(gapFill, useFill);
        return engine;
    }

    private static Point Cell(int ix, int iy)
    {
        // Example: Cell(4, 1) is (45, 15).
        return new Point(ix * 10 + 5, iy * 10 + 5);
    }

    private static Geometry Line(params Point[] points)
    {
        WellKnownLineString line = new WellKnownLineString();
        line.Points.AddRange(points);
        // Wrapped as a Geometry, the form that the branch-editing methods take.
        return line.ToGeometry();
    }

    private static string Text(WellKnownLineString line)
    {
        // Traces are compared as these strings, with the points as "x,y" joined by spaces.
        return string.Join(" ", line.Points.Select(p => p.X + "," + p.Y));
    }

    // Whether the river traced from a cell reaches the target cell
    private static bool DrainsTo(DelineationEngine engine, int ix, int iy, Point target)
    {
        WellKnownLineString river = engine.TraceBranchFromUpstreamPoint(Cell(ix, iy));
        // Exact comparison holds because traced points are cell centres, as
        // TraceRunsThroughTheLakeToTheEdge shows. A null trace, as from the undefined corner,
        // counts as not draining there.
        return river != null && river.Points.Any(p => p.X == target.X && p.Y == target.Y);
    }

    // The cells of the catchment with that id
    private static List<int> Cells(DelineationEngine engine, string id)
    {
        int catchmentNo = engine.DelineationData.GetCatchmentNumberById(id);
        CatchmentRaster catchments = engine.DelineationData.CatchmentRaster;
        // Cells in ascending index order. The guard keeps a catchment number of 0 from matching
        // every cell that is in no catchment, so an unknown id yields an empty list.
        return Enumerable.Range(0, 81).Where(i => catchmentNo != 0 && catchments.GetCatchmentNumber(i % 9, i / 9) == catchmentNo).ToList();
    }

    [Fact]
    public void PlainSlopeDrainsDownhillAndReportsProgress()
    {
        float[] z = new float[81];
        for (int i = 0; i < 81; i++)
            z[i] = i / 9 + 0.1f * (i % 9);
        DelineationEngine engine = new DelineationEngine(new ElevationRaster(9, 9, 0, 0, 10, z, DelVal));
        List<string> messages = new List<string>();
        engine.PreProcessEvent += info => messages.Add(info.ProgressBar_Message);
        engine.PrepareForDelineation(false, false);

        // The event fires once per stage, in this order.
        Assert.Equal(new[] { "Initialization", "Filling depressions", "Flow directions", "Lakes", "Completed" }, messages);
        DirectionRaster directions = engine.DelineationData.DirectionRaster;
        Assert.Equal(directionEnum.S, directions.GetDirection(4, 4));
        Assert.Equal(directionEnum.W, directions.GetDirection(4, 0));
        int ix = 0;
        int iy = 0;
        directions.GoStepestDescent(0, 0, ref ix, ref iy);
        // The lowest corner points off the raster rather than having no flow.
        Assert.False(directions.IsInside(ix, iy));
    }

    [Fact]
    public void DepressionIsLakeWithoutFillAndFilledWithIt()
    {
        LakeRaster lakes = Prepared(Valley()).DelineationData.LakeRaster;
        // (4, 2) is the lake cell next to (4, 1), the way out, so it is the outlet.
        Assert.True(lakes.IsLake(4, 3) && lakes.IsOutlet(4, 2) && lakes.IsOutlet(4, 3) == false);
        int ix = 4;
        int iy = 3;
        // Moves the coordinates from the lake cell to its outlet.
        lakes.GetOutlet(4, 3, ref ix, ref iy);
        Assert.Equal((4, 2), (ix, iy));
        Assert.Equal(directionEnum.S, lakes.GetStepestDescentDirectionOutOfLake(4, 2));

        DelineationData filled = Prepared(Valley(), true, true).DelineationData;
        // With filling on, the pit is no lake at all, and both cells just flow south.
        Assert.False(filled.LakeRaster.IsLake(4, 2) || filled.LakeRaster.IsLake(4, 3));
        Assert.Equal(directionEnum.S, filled.DirectionRaster.GetDirection(4, 3));
        Assert.Equal(directionEnum.S, filled.DirectionRaster.GetDirection(4, 2));
    }

    [Fact]
    public void GapFilledHoleIsLake()
    {
        float[] z = Valley();
        // Its own value would be 23. The lowest of its eight neighbours is 19, at (5, 6).
        z[6 + 7 * 9] = DelVal;
        // A copy, so that the second engine below gets the array with its hole as built.
        DelineationData data = Prepared(z.ToArray()).DelineationData;
        Assert.True(data.LakeRaster.IsLake(6, 7));
        Assert.Equal(directionEnum.lake, data.DirectionRaster.GetDirection(6, 7));
        Assert.Equal(19, data.ElevationRaster.GetZValue(new Pixel(6, 7)));

        data = Prepared(z, false).DelineationData;
        Assert.False(data.LakeRaster.IsLake(6, 7));
        Assert.Equal(directionEnum.undefined, data.DirectionRaster.GetDirection(6, 7));
    }

    [Fact]
    public void EngineReopenedFromFileTracesTheSameRiver()
    {
        DelineationEngine engine = Prepared(Valley());
        string filename = Path.GetTempFileName();
        engine.DelineationData.Save(filename);
        DelineationEngine reopened = new DelineationEngine(filename);
        // The file is gone before the reopened engine traces, so everything it needs was read in
        // its constructor.
        File.Delete(filename);

        Assert.Equal(Text(engine.TraceBranchFromUpstreamPoint(Cell(8, 8))), Text(reopened.TraceBranchFromUpstreamPoint(Cell(8, 8))));
    }

    [Fact]
    public void TraceRunsThroughTheLakeToTheEdge()
    {
        DelineationEngine engine = Prepared(Valley());
        WellKnownLineString river = engine.TraceBranchFromUpstreamPoint(Cell(4, 8));
        // The trace ends at the centre of row 0, where the flow leaves the raster. Along the way
        // it passes the lake cells (4, 3) and (4, 2).
        Assert.Equal("45,85 45,75 45,65 45,55 45,45 45,35 45,25 45,15 45,15 45,15 45,5", Text(river));
        // Tracing from an undefined cell gives null.
        Assert.Null(engine.TraceBranchFromUpstreamPoint(Cell(0, 8)));
    }

    [Fact]
    public void AddedBranchStopsLaterTraces()
    {
        DelineationEngine engine = Prepared(Valley());
        Assert.True(engine.AddNewBranchFromUpStreamPoint(Cell(4, 8), "main", out WellKnownLineString main));
        Assert.Equal("main", engine.DelineationData.BranchFeatures.Single().Id);
        Assert.True(engine.DelineationData.BranchRaster.IsBranchPixel(4, 0));

        // The side river now stops at (45, 45), cell (4, 4), the first cell of the main branch it
        // reaches.
        Assert.Equal("85,55 75,55 65,55 55,55 45,45", Text(engine.TraceBranchFromUpstreamPoint(Cell(8, 5))));
        // A start on an existing branch is refused, and the trace from there is null.
        Assert.False(engine.AddNewBranchFromUpStreamPoint(Cell(4, 6), "again", out _));
        Assert.Null(engine.TraceBranchFromUpstreamPoint(Cell(4, 6)));
    }

    [Fact]
    public void RemovedTributaryLeavesTheJunctionOnTheMainRiver()
    {
        DelineationEngine engine = Prepared(Valley());
        engine.AddNewBranchFromUpStreamPoint(Cell(4, 8), "main", out _);
        engine.AddNewBranchFromUpStreamPoint(Cell(8, 5), "side", out _);
        Assert.True(engine.RemoveBranch("side"));
        // The id is gone after the first removal.
        Assert.False(engine.RemoveBranch("side"));

        BranchRaster branches = engine.DelineationData.BranchRaster;
        Assert.False(branches.IsBranchPixel(6, 5));
        // (4, 4) carries both branches. It stays flagged because the branch raster counts branches
        // per cell, so removing one branch leaves the other's count.
        Assert.True(branches.IsBranchPixel(4, 4));
        Assert.Equal("85,55 75,55 65,55 55,55 45,45", Text(engine.TraceBranchFromUpstreamPoint(Cell(8, 5))));
    }

    [Fact]
    public void BranchFromShapeFlagsEveryCellAlongLongSegments()
    {
        DelineationEngine engine = Prepared(Valley());
        // In pixel coordinates this runs from (0.5, 0.5) to (7.5, 2.5), rising 2/7 per column. For
        // ix from 4 to 5, y goes from 1.5 to about 1.79, which is row 1 only. For ix from 1 to 2,
        // y stays below 1.
        engine.AddNewBranchFromShape("drawn", Line(new Point(5, 5), new Point(75, 25)));
        BranchRaster branches = engine.DelineationData.BranchRaster;
        Assert.True(branches.IsBranchPixel(0, 0) && branches.IsBranchPixel(4, 1) && branches.IsBranchPixel(7, 2));
        Assert.False(branches.IsBranchPixel(4, 2) || branches.IsBranchPixel(1, 1));
        // A diagonal between cell centres passes only its two cells
        engine.AddNewBranchFromShape("diagonal", Line(Cell(6, 6), Cell(5, 7)));
        // In pixel coordinates the line passes exactly through the corner (6, 7). The two
        // neighbours there touch it only at that point, so they are not flagged.
        Assert.False(branches.IsBranchPixel(5, 6) || branches.IsBranchPixel(6, 7));
    }

    [Fact]
    public void ChangedBranchMovesItsCells()
    {
        DelineationEngine engine = Prepared(Valley());
        engine.AddNewBranchFromShape("drawn", Line(Cell(1, 1), Cell(1, 7)));
        Assert.True(engine.ChangeBranchGeometry("drawn", Line(Cell(7, 1), Cell(7, 7))));
        // An unknown id is refused.
        Assert.False(engine.ChangeBranchGeometry("none", Line(Cell(7, 1), Cell(7, 7))));

        BranchRaster branches = engine.DelineationData.BranchRaster;
        Assert.False(branches.IsBranchPixel(1, 4));
        Assert.True(branches.IsBranchPixel(7, 4));
    }

    [Fact]
    public void MergedBranchesBecomeTheFirst()
    {
        DelineationEngine engine = Prepared(Valley());
        engine.AddNewBranchFromShape("a", Line(Cell(1, 1), Cell(1, 4)));
        engine.AddNewBranchFromShape("b", Line(Cell(1, 5), Cell(1, 8)));
        Geometry merged = Line(Cell(2, 1), Cell(2, 8));
        Assert.True(engine.MergeBranches("a", "b", merged));
        // Branch "b" no longer exists after the first merge.
        Assert.False(engine.MergeBranches("a", "b", merged));

        // The merged branch keeps the first id and takes the given Geometry object itself.
        Assert.Same(merged, engine.DelineationData.BranchFeatures.Single(f => (string)f.Id == "a").Geometry);
        BranchRaster branches = engine.DelineationData.BranchRaster;
        Assert.False(branches.IsBranchPixel(1, 2) || branches.IsBranchPixel(1, 6));
        Assert.True(branches.IsBranchPixel(2, 6));
    }

    [Fact]
    public void CutBranchBecomesTwo()
    {
        DelineationEngine engine = Prepared(Valley());
        engine.AddNewBranchFromShape("a", Line(Cell(1, 1), Cell(1, 8)));
        Assert.True(engine.CutBranch("a", "b", "c", Line(Cell(1, 1), Cell(1, 4)), Line(Cell(1, 6), Cell(1, 8))));
        // Branch "a" was replaced by the cut, so cutting it again is refused.
        Assert.False(engine.CutBranch("a", "b", "c", null, null));

        Assert.Equal(new object[] { "b", "c" }, engine.DelineationData.BranchFeatures.Select(f => f.Id));
        Assert.False(engine.DelineationData.BranchRaster.IsBranchPixel(1, 5));
        // The gap cell (1, 5) between the two pieces is not flagged.
        Assert.True(engine.DelineationData.BranchRaster.IsBranchPixel(1, 6));
    }

    [Fact]
    public void CatchmentIsWhatDrainsToThePointWithTheLakeAndNestedOnesAsHoles()
    {
        DelineationEngine engine = Prepared(Valley());
        // The peak is taken first. C1 then leaves that cell out, and it becomes a hole in C1's
        // outline.
        Assert.True(engine.AddCatchmentFromDownstreamPoint(Cell(2, 6), "peak", false, out _, out _, out _));
        Assert.True(engine.AddCatchmentFromDownstreamPoint(Cell(4, 1), "C1", false, out WellKnownMultiPolygon shape, out _, out _));

        // Index 60 is the peak, excluded because it already belongs to "peak". Every other cell
        // whose trace passes (4, 1) must be in C1, including the lake cell (4, 3).
        List<int> drains = Enumerable.Range(0, 81).Where(i => i != 2 + 6 * 9 && DrainsTo(engine, i % 9, i / 9, Cell(4, 1))).ToList();
        Assert.Contains(4 + 3 * 9, drains);
        Assert.Equal(drains, Cells(engine, "C1"));
        WellKnownPolygon polygon = shape.Polygons.Single();
        Assert.Equal(2, polygon.Rings.Count);
        // The hole is the outline of cell (2, 6). Skip(1) drops one copy of the closing point, and
        // sorting makes the check independent of where the ring starts.
        Assert.Equal("20,60 20,70 30,60 30,70", string.Join(" ", polygon.Rings[1].Skip(1).Select(p => p.X + "," + p.Y).Order()));
    }

    [Fact]
    public void CatchmentIsRefusedOffTheRasterOnUndefinedCellsAndInLakesUnlessAllowed()
    {
        DelineationEngine engine = Prepared(Valley());
        // Off the raster, on an undefined cell, and in a lake without permission are all refused.
        Assert.False(engine.AddCatchmentFromDownstreamPoint(new Point(-5, 5), "C", false, out _, out _, out _));
        Assert.False(engine.AddCatchmentFromDownstreamPoint(Cell(0, 8), "C", false, out _, out _, out _));
        Assert.False(engine.AddCatchmentFromDownstreamPoint(Cell(4, 3), "C", false, out _, out _, out _));
        Assert.True(engine.AddCatchmentFromDownstreamPoint(Cell(4, 3), "C", true, out _, out _, out _));
        // With permission, the lake cell takes in everything that drains to its lake's outlet (4,
        // 2).
        Assert.Contains(4 + 2 * 9, Cells(engine, "C"));
    }

    [Fact]
    public void PointInsideCatchmentSplitsIt()
    {
        DelineationEngine engine = Prepared(Valley());
        engine.AddCatchmentFromDownstreamPoint(Cell(4, 1), "C1", false, out _, out _, out _);
        List<int> before = Cells(engine, "C1");
        // A lake cell inside C1 is refused, and C1 is left as it was.
        Assert.False(engine.AddCatchmentFromDownstreamPoint(Cell(4, 3), "C2", false, out _, out _, out _));
        Assert.Equal(before, Cells(engine, "C1"));
        Assert.True(engine.AddCatchmentFromDownstreamPoint(Cell(6, 5), "C2", false, out WellKnownMultiPolygon newShape, out string updatedId, out WellKnownMultiPolygon updatedShape));

        // The split takes just the cells of C1 whose rivers pass (6, 5).
        List<int> side = before.Where(i => DrainsTo(engine, i % 9, i / 9, Cell(6, 5))).ToList();
        Assert.Equal(side, Cells(engine, "C2"));
        Assert.Equal("C1", updatedId);
        Assert.Equal(before.Except(side), Cells(engine, "C1"));
        Pixel outlet = engine.DelineationData.CatchmentRaster.GetOutletPixelByCatchmentNo(engine.DelineationData.GetCatchmentNumberById("C1"));
        // C1 keeps its outlet after losing cells.
        Assert.Equal((4, 1), (outlet.FloorX, outlet.FloorY));
        Assert.Single(newShape.Polygons);
        Assert.Single(updatedShape.Polygons);
    }

    [Fact]
    public void CatchmentFromPolygonTakesTheCellsInside()
    {
        DelineationEngine engine = Prepared(Valley());
        engine.AddCatchmentFromDownstreamPoint(Cell(4, 1), "C1", false, out WellKnownMultiPolygon shape, out _, out _);
        List<int> cells = Cells(engine, "C1");
        engine.RemoveCatchment("C1");
        Assert.Empty(Cells(engine, "C1"));

        // The cells whose centres lie inside the earlier outline are exactly the cells C1 had.
        Assert.True(engine.AddNewCatchmentFromPolygon(shape, Cell(4, 1), "C2"));
        Assert.Equal(cells, Cells(engine, "C2"));
        Assert.False(engine.CanAddCatchmentAtPoint(Cell(4, 1)));
        Assert.False(engine.CanAddCatchmentAtPoint(Cell(0, 8)));
        // (4, 4) lies inside C2, yet adding there is allowed, as a split. At C2's outlet (4, 1),
        // and on the undefined corner, it is not.
        Assert.True(engine.CanAddCatchmentAtPoint(Cell(4, 4)));
    }

    [Fact]
    public void CatchmentUpdatedByOutletCanBeRemoved()
    {
        DelineationEngine engine = Prepared(Valley());
        engine.AddCatchmentFromDownstreamPoint(Cell(4, 1), "C1", false, out _, out _, out _);
        List<int> cells = Cells(engine, "C1");

        List<WellKnownMultiPolygon> shapes = engine.UpdateCatchmentShapesByOutlet(new List<string> { "C1" });
        Assert.Single(shapes.Single().Polygons);
        Assert.Equal(cells, Cells(engine, "C1"));
        // Updating keeps a single id entry rather than adding a second one.
        Assert.Single(engine.DelineationData.CatchmentIdHash.Values.Cast<string>(), id => id == "C1");
        engine.RemoveCatchment("C1");
        // No cell is left in any catchment.
        Assert.DoesNotContain(Enumerable.Range(0, 81), i => engine.DelineationData.CatchmentRaster.IsCatchment(i % 9, i / 9));
    }

    [Fact]
    public void CatchmentUpdatedByPolygonKeepsItsOutlet()
    {
        DelineationEngine engine = Prepared(Valley());
        engine.AddCatchmentFromDownstreamPoint(Cell(4, 1), "C1", false, out _, out _, out _);
        WellKnownPolygon square = new WellKnownPolygon();
        square.Rings.Add(new List<Point> { new Point(30, 0), new Point(60, 0), new Point(60, 20), new Point(30, 20), new Point(30, 0) });
        WellKnownMultiPolygon shape = new WellKnownMultiPolygon();
        shape.Polygons.Add(square);
        engine.UpdateCatchmentByPolygon("C1", shape);

        // The centres inside x 30 to 60 and y 0 to 20 are x 35, 45, 55 in rows 0 and 1, giving
        // indices 3 to 5 and 12 to 14.
        Assert.Equal(new[] { 3, 4, 5, 12, 13, 14 }, Cells(engine, "C1"));
        Assert.Single(engine.DelineationData.CatchmentIdHash.Values.Cast<string>(), id => id == "C1");
        // Cell (4, 1), index 13, lies inside the square, and it is still the outlet, so no
        // catchment can be added there.
        Assert.False(engine.CanAddCatchmentAtPoint(Cell(4, 1)));
    }
}
