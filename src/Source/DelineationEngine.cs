using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.MHydro.CatchmentDelineation.Data;
using LANNOLOR.Solutions.GISManager.Common;
using LANNOLOR.Solutions.GISManager.Interfaces;
using Point = LANNOLOR.Solutions.GISManager.Common.Point;

namespace LANNOLOR.MHydro.CatchmentDelineation.Engine
{
    /// <summary>
    /// Edits branches and catchments on one DelineationData object. Every branch edit keeps the
    /// branch raster flags and BranchFeatures in step, and every catchment edit keeps the catchment
    /// raster and CatchmentIdHash in step.
    /// </summary>
    public class DelineationEngine
    {
        private DelineationData _delineationData;

        // Constructor. Here a CD data object is created
        public DelineationEngine(ElevationRaster dem)
        {
            _delineationData = new DelineationData(dem);
            // Progress events from the data object are forwarded to this engine's subscribers.
            _delineationData.PreProcessEvent += _PreProcessEvent;
        }

        // Constructor
        public DelineationEngine(string filenamePreproc)
        {
            _delineationData = new DelineationData(filenamePreproc);
            _delineationData.PreProcessEvent += _PreProcessEvent;
        }


        public DelineationData DelineationData
        {
            get { return _delineationData; }
        }


        public delegate void PreProcessHandler(DelineationEventInfo delineationEventInfo);
        public event PreProcessHandler PreProcessEvent;
        private void _PreProcessEvent(DelineationEventInfo delineationEventInfo)
        {
            // The null test is there because raising an event that has no subscribers would throw.
            if (PreProcessEvent != null)
                PreProcessEvent(delineationEventInfo);
        }


        // Create DirectionRaster.
        // This function is used from PreprocessWorkflow when a new preprocessed file is created
        public void PrepareForDelineation(bool AssumeInternalUndefinedAreasAsLakes, bool useFill)
        {
            DelineationEventInfo delineationEventInfo = new DelineationEventInfo {ProgressBar_Message = "Initialization", ProgressBar_Value = 0};
            _PreProcessEvent(delineationEventInfo);

            // Gap filling has to precede CreateDerivedRaster so that the derived raster is
            // computed from the filled elevations.
            if (AssumeInternalUndefinedAreasAsLakes == true)
                _delineationData.ElevationRaster.GapFillInternalUndefinedAreas();

            _delineationData.CreateDerivedRaster(DelineationData.DerivedRasterTypeEnum.PFD, useFill);

            // The completion event also reports a progress value of 0.
            DelineationEventInfo delineationEventInfoCompleted = new DelineationEventInfo { ProgressBar_Message = "Completed", ProgressBar_Value = 0 };
            _PreProcessEvent(delineationEventInfoCompleted);
        }


        /// <summary>
        /// Traces downstream from the point and stores the line as a branch with id branchId. It
        /// returns false without adding anything when the start pixel has no flow direction or is
        /// already a branch. In that case branchShape is empty.
        /// </summary>
        public bool AddNewBranchFromUpStreamPoint(Point upstreamWorldPoint, string branchId, out WellKnownLineString branchShape)
        {
            BranchRaster branchRaster = _delineationData.BranchRaster;
            DirectionRaster directionRaster = _delineationData.DirectionRaster;
            ElevationRaster elevationRaster = _delineationData.ElevationRaster;
            LakeRaster lakeRaster = _delineationData.LakeRaster;

            string[] relationships = new string[0];
            IBaseFeature baseFeature = new BaseFeature(GeometryType.LineString, relationships) { Id = branchId };

            // Get the branch geometry from pixel geometry and create a baseFeature object for the database
            branchShape = new WellKnownLineString();

            // Get the starting point pixel.
            Pixel upstreamPixel = branchRaster.MapToPixel(upstreamWorldPoint);
            int ix = upstreamPixel.FloorX;
            int iy = upstreamPixel.FloorY;

            // Check direction and branchraster
            DirectionRaster.directionEnum dir;
            dir = _delineationData.DirectionRaster.GetDirection(ix, iy);
            // Starting on an existing branch is refused, because the trace would stop at once on
            // its own first point.
            if (dir == DirectionRaster.directionEnum.undefined || dir == DirectionRaster.directionEnum.noFlow || _delineationData.BranchRaster.IsBranchPixel(ix, iy))
                return false;

            // Loop variables
            bool goOn = true;
            int loopCount = 0;
            // A trace cannot visit more distinct pixels than the raster holds, so more steps than
            // nx * ny means it is revisiting pixels. For example, 1000 x 800 pixels allows 800000
            // steps before the exception is thrown.
            int maxLoopCount = elevationRaster.nx * elevationRaster.ny;

            // To find out whether we are running into an infinite loop in which we move form inlet to outlet and back again
            // it is sufficient only to check the lake pixels. Only a lake pixel can produce an infinite loop.
            // The lakeHash identifies the lake pixels that are pointed to
            Hashtable lakeHash = new Hashtable(50); // capacity is set to a high value liely to be able to handle large lake areas

            do
            {
                loopCount++;
                if (loopCount > maxLoopCount)
                {
                    string strPixel = "Pixel = ( " + ix.ToString() + " , " + iy.ToString() + " )";
                    throw new Exception("Program error:\nRiver tracing failed. Inifinite loop observed.\n" + strPixel);
                }

                Point pt = branchRaster.PixelCoordToMapPoint(ix, iy);
                // The point is added before the IsBranchPixel test, so a trace that runs into an
                // existing branch ends on that branch's pixel and the two lines join.
                branchShape.Points.Add(pt);

                // If true then the river has flown into an already traced area
                if (branchRaster.IsBranchPixel(ix, iy))
                    break;

                // Tentative direction
                DirectionRaster.directionEnum dirOut = DirectionRaster.directionEnum.noFlow;

                // If the pixel is an outlet from a lake which has not yet been traversed by this function, then trace it
                if (lakeRaster.LakesTraced == false && lakeRaster.IsLake(ix, iy) && lakeRaster.IsOutlet(ix, iy) == true)
                {
                    // Move the pixel according to the water level difference between the two boundaries
                    dirOut = lakeRaster.GetStepestDescentDirectionOutOfLake(ix, iy);
                    DirectionRaster.GoInDirection(ix, iy, dirOut, ref ix, ref iy);
                }
                else
                {
                    // Move the inflow/outflow at the pixel according to the flow direction
                    dirOut = directionRaster.GoStepestDescent(ix, iy, ref ix, ref iy);
                }

                // If the lake inlet has a dead end (IsInlet() is intended for this purpose), 
                // then an arrow of undefined elevation is pointing
                // into the lake outlet. This may occur outside the catchment of the outlet.
                // In such cases the lake inlet must be traced anyway, otherwise a river will have a discontinuity.
                if (dirOut == DirectionRaster.directionEnum.lake && elevationRaster.HasNeighborsInAllDirections(ix, iy))
                {
                    // Outlet of current lake 
                    lakeRaster.GetOutlet(ix, iy, ref ix, ref iy);
                    Point ptLakeOutlet = branchRaster.PixelCoordToMapPoint(ix, iy);
                    branchShape.Points.Add(ptLakeOutlet);
                    if (branchRaster.IsBranchPixel(ix, iy))
                        break;

                    // Pixel inside a lake. Search the steepest descent out of the lake and move the pixel there.
                    // There may be no flow direction if the lake pixel is embedded entirely within the lake
                    DirectionRaster.directionEnum dirTmp = lakeRaster.GetStepestDescentDirectionOutOfLake(ix, iy);
                    // A lake pixel with no lower neighbour outside the lake ends the trace at the
                    // lake exit reached so far.
                    if (dirTmp == DirectionRaster.directionEnum.noFlow)
                        break;

                    DirectionRaster.GoInDirection(ix, iy, dirTmp, ref ix, ref iy);
                    Point ptEmbeddedLake = branchRaster.PixelCoordToMapPoint(ix, iy);
                    branchShape.Points.Add(ptEmbeddedLake);

                    if (branchRaster.IsBranchPixel(ix, iy))
                        break;

                    // Check for lake loop. If true then a loop has been detected and the direction
                    // should not here be changed
                    int ip = ix + iy * lakeRaster.nx;
                    // Reaching a lake exit recorded earlier in this trace ends the loop after this
                    // pass. The lake path never tests IsInside or EightCompassDirections, so this
                    // check and the breaks above are its only exits besides the loop limit.
                    if (lakeHash.Contains(ip) == true)
                        goOn = false;

                    else
                    {
                        lakeHash.Add(ip, ip);
                        branchShape.Points.Add(branchRaster.PixelCoordToMapPoint(ix, iy));
                        goOn = true;
                    }
                }
                else
                    goOn = DirectionRaster.EightCompassDirections.Contains(dirOut) && branchRaster.IsInside(ix, iy);

            } while (goOn == true);

            // Pixels are flagged only after the whole trace, so during the loop IsBranchPixel
            // stops the trace only at earlier branches and never at this trace's own path. A path
            // that crosses itself is caught only by lakeHash or by the maxLoopCount limit.
            _delineationData.BranchRaster.FlagBranchPixels(branchShape, true);

            baseFeature.Geometry = branchShape.ToGeometry();
            _delineationData.BranchFeatures.Add(baseFeature);

            return true;
        }

        /// <summary>
        /// Same tracing as AddNewBranchFromUpStreamPoint, but nothing is flagged or stored. The
        /// branch raster and BranchFeatures are left unchanged.
        /// </summary>
        public WellKnownLineString TraceBranchFromUpstreamPoint(Point upstreamWorldPoint)
        {
            BranchRaster branchRaster= _delineationData.BranchRaster;
            DirectionRaster directionRaster = _delineationData.DirectionRaster;
            ElevationRaster elevationRaster = _delineationData.ElevationRaster;
            LakeRaster lakeRaster= _delineationData.LakeRaster;

            // Get the starting point pixel.
            Pixel upstreamPixel = branchRaster.MapToPixel(upstreamWorldPoint);
            int ix = upstreamPixel.FloorX;
            int iy = upstreamPixel.FloorY;

            // Check direction and branchraster
            DirectionRaster.directionEnum dir;
            dir = _delineationData.DirectionRaster.GetDirection(ix, iy);
            if (dir == DirectionRaster.directionEnum.undefined || dir == DirectionRaster.directionEnum.noFlow || _delineationData.BranchRaster.IsBranchPixel(ix, iy))
                return null;

            // Get the branch geometry from pixel geometry and create a baseFeature object for the database
            WellKnownLineString branchShape = new WellKnownLineString();

            // Loop variables
            bool goOn = true;
            int loopCount = 0;
            int maxLoopCount = elevationRaster.nx * elevationRaster.ny;

            // To find out whether we are running into an infinite loop in which we move form inlet to outlet and back again
            // it is sufficient only to check the lake pixels. Only a lake pixel can produce an infinite loop.
            // The lakeHash identifies the lake pixels that are pointed to
            Hashtable lakeHash = new Hashtable(50); // capacity is set to a high value liely to be able to handle large lake areas

            do
            {
                loopCount++;
                if (loopCount > maxLoopCount)
                {
                    string strPixel = "Pixel = ( " + ix.ToString() + " , " + iy.ToString() + " )";
                    throw new Exception("Program error:\nRiver tracing failed. Inifinite loop observed.\n" + strPixel);
                }

                Point pt = branchRaster.PixelCoordToMapPoint(ix, iy);
                branchShape.Points.Add(pt);

                // If true then the river has flown into an already traced area
                if (branchRaster.IsBranchPixel(ix, iy))
                    break;

                // Tentative direction
                DirectionRaster.directionEnum dirOut = DirectionRaster.directionEnum.noFlow;

                // If the pixel is an outlet from a lake which has not yet been traversed by this function, then trace it
                if (lakeRaster.LakesTraced == false && lakeRaster.IsLake(ix, iy) && lakeRaster.IsOutlet(ix, iy) == true)
                {
                    // Move the pixel according to the water level difference between the two boundaries
                    dirOut = lakeRaster.GetStepestDescentDirectionOutOfLake(ix, iy);
                    DirectionRaster.GoInDirection(ix, iy, dirOut, ref ix, ref iy);
                }
                else
                {
                    // Move the inflow/outflow at the pixel according to the flow direction
                    dirOut = directionRaster.GoStepestDescent(ix, iy, ref ix, ref iy);
                }

                // If the lake inlet has a dead end (IsInlet() is intended for this purpose), 
                // then an arrow of undefined elevation is pointing
                // into the lake outlet. This may occur outside the catchment of the outlet.
                // In such cases the lake inlet must be traced anyway, otherwise a river will have a discontinuity.
                if (dirOut == DirectionRaster.directionEnum.lake && elevationRaster.HasNeighborsInAllDirections(ix, iy))
                {
                    // Outlet of current lake 
                    lakeRaster.GetOutlet(ix, iy, ref ix, ref iy);
                    Point ptLakeOutlet = branchRaster.PixelCoordToMapPoint(ix, iy);
                    branchShape.Points.Add(ptLakeOutlet);
                    if (branchRaster.IsBranchPixel(ix, iy))
                        break;

                    // Pixel inside a lake. Search the steepest descent out of the lake and move the pixel there.
                    // There may be no flow direction if the lake pixel is embedded entirely within the lake
                    DirectionRaster.directionEnum dirTmp = lakeRaster.GetStepestDescentDirectionOutOfLake(ix, iy);
                    if (dirTmp == DirectionRaster.directionEnum.noFlow)
                        break;

                    DirectionRaster.GoInDirection(ix, iy, dirTmp, ref ix, ref iy);
                    Point ptEmbeddedLake = branchRaster.PixelCoordToMapPoint(ix, iy);
                    branchShape.Points.Add(ptEmbeddedLake);

                    if (branchRaster.IsBranchPixel(ix, iy))
                        break;

                    // Check for lake loop. If true then a loop has been detected and the direction
                    // should not here be changed
                    int ip = ix + iy * lakeRaster.nx;
                    if (lakeHash.Contains(ip) == true)
                        goOn = false;

                    else
                    {
                        lakeHash.Add(ip, ip); 
                        branchShape.Points.Add(branchRaster.PixelCoordToMapPoint(ix, iy));
                        goOn = true;
                    }
                }
                else
                    goOn = DirectionRaster.EightCompassDirections.Contains(dirOut) && branchRaster.IsInside(ix, iy);

            } while (goOn == true);

            // A trace that stops at its start pixel has a single point. null is returned instead
            // of a degenerate line.
            if (branchShape.Points.Count < 2)
                return null;

            return branchShape;
        }


        public bool RemoveBranch(string id)
        {
            IBaseFeature bf = null;
            foreach (IBaseFeature baseFeatureTmp in _delineationData.BranchFeatures)
            {
                // Ids are compared as strings and the first match wins. A duplicate id after it is
                // never touched.
                if (baseFeatureTmp.Id.ToString() == id)
                {
                    bf = baseFeatureTmp;
                    break;
                }
            }

            if (bf == null)
                return false;

            IGeometry g = bf.Geometry;
            // With as, a geometry that is not a line string becomes null rather than throwing.
            WellKnownLineString geometry = Geometry.ToWellKnownGeometry(g) as WellKnownLineString;

            // Now find out, which pixels in the branch raster that were flagged by the branch,
            // and reset those pixel values
            _delineationData.BranchRaster.FlagBranchPixels(geometry, false);

            // The pixels are unflagged before the feature is dropped, so the raster never keeps
            // flags for a branch that no longer exists.
            _delineationData.BranchFeatures.Remove(bf);
            return true;
        }


        public bool MergeBranches(string id1, string id2, Geometry newGeometry)
        {
            IBaseFeature bf1 = null;
            foreach (IBaseFeature baseFeatureTmp in _delineationData.BranchFeatures)
            {
                if (baseFeatureTmp.Id.ToString() == id1)
                {
                    bf1 = baseFeatureTmp;
                    break;
                }
            }

            if (bf1 == null)
                return false;

            IBaseFeature bf2 = null;
            foreach (IBaseFeature baseFeatureTmp in _delineationData.BranchFeatures)
            {
                if (baseFeatureTmp.Id.ToString() == id2)
                {
                    bf2 = baseFeatureTmp;
                    break;
                }
            }
            if (bf2 == null)
                return false;

            // bf2 is dropped from the feature list. bf1 keeps its id and receives the merged
            // geometry.
            _delineationData.BranchFeatures.Remove(bf2);

            // Now find out, which pixels in the branch raster that were flagged by the branch,
            // and reset those pixel values
            IGeometry g1 = bf1.Geometry;
            WellKnownLineString geometry1 = Geometry.ToWellKnownGeometry(g1) as WellKnownLineString;
            _delineationData.BranchRaster.FlagBranchPixels(geometry1, false);

            // Now find out, which pixels in the branch raster that were flagged by the branch2
            // and reset those pixel values
            IGeometry g2 = bf2.Geometry;
            WellKnownLineString geometry2 = Geometry.ToWellKnownGeometry(g2) as WellKnownLineString;
            // Both old geometries are unflagged before the new one is flagged. In the reverse
            // order, pixels shared by an old and the new geometry would end up cleared.
            _delineationData.BranchRaster.FlagBranchPixels(geometry2, false);

            // Find pixels from the new geometry
            WellKnownLineString geometryNew = Geometry.ToWellKnownGeometry(newGeometry) as WellKnownLineString;
            // Flag new branch pixels
            _delineationData.BranchRaster.FlagBranchPixels(geometryNew, true);

            // Only the feature geometry is replaced. The raster was already updated above to match
            // newGeometry.
            bf1.Geometry = newGeometry;

            return true;
        }


        /// <summary>
        /// Adds a new branch to the database. The shapeID must be unique
        /// </summary>
        /// <param name="id"></param>
        /// <param name="geometry"></param>
        public void AddNewBranchFromShape(string id, Geometry geometry)
        {
            string[] relationships = new string[0];
            IBaseFeature baseFeature = new BaseFeature(GeometryType.LineString, relationships);
            baseFeature.Id = id;
            baseFeature.Geometry = geometry;

            // Now find out, which pixels in the branch raster that are covered by the branch,
            // and flag those pixel values
            WellKnownLineString geometryPoints = Geometry.ToWellKnownGeometry(geometry) as WellKnownLineString;
            _delineationData.BranchRaster.FlagBranchPixels(geometryPoints, true);

            _delineationData.BranchFeatures.Add(baseFeature);
        }


        public bool ChangeBranchGeometry(string id, Geometry newGeometry)
        {
            IBaseFeature bf = null;
            foreach (IBaseFeature baseFeatureTmp in _delineationData.BranchFeatures)
            {
                if (baseFeatureTmp.Id.ToString() == id)
                {
                    bf = baseFeatureTmp;
                    break;
                }
            }

            if (bf == null)
                return false;
            
            // Reset the pixels flagged by the current branch geometry
            IGeometry g1 = bf.Geometry;
            WellKnownLineString geometry1 = Geometry.ToWellKnownGeometry(g1) as WellKnownLineString;
            // Unflagging comes before flagging so that pixels shared by the old and new geometry
            // stay flagged.
            _delineationData.BranchRaster.FlagBranchPixels(geometry1, false);

            // Find pixels from the new geometry
            WellKnownLineString geometryNew = Geometry.ToWellKnownGeometry(newGeometry) as WellKnownLineString;
            // Flag new branch pixels
            _delineationData.BranchRaster.FlagBranchPixels(geometryNew, true);

            bf.Geometry = newGeometry;

            return true;
        }


        public bool CutBranch(string id_cut, string id1, string id2, Geometry geometry1, Geometry geometry2)
        {
            // Remove the branch that is being cut
            if (RemoveBranch(id_cut) == false)
                return false;

            // Add the first branch
            if (string.IsNullOrEmpty(id1) == false)
                AddNewBranchFromShape(id1, geometry1);

            // Add the second branch
            if (string.IsNullOrEmpty(id2) == false)
                AddNewBranchFromShape(id2, geometry2);

            return true;
        }

        /// <summary>
        /// Add a catchment and also adapt upstream catchment
        /// </summary>
        /// <param name="downstreamWorldPoint"></param>
        /// <param name="catchmentID"></param>
        /// <param name="allowCatchmentOutletInLake"></param>
        /// <param name="newCatchmentShape"></param>
        /// <param name="updatedCatchmentId"></param>
        /// <param name="updatedCatchmentShape"></param>
        /// <returns></returns>
        public bool AddCatchmentFromDownstreamPoint(Point downstreamWorldPoint, string catchmentID, bool allowCatchmentOutletInLake, 
                        out WellKnownMultiPolygon newCatchmentShape, 
                        out string updatedCatchmentId, 
                        out WellKnownMultiPolygon updatedCatchmentShape)
        {
            // The out values are set first because several paths below return early.
            newCatchmentShape = null;
            updatedCatchmentId = string.Empty;
            updatedCatchmentShape = null;
            CatchmentRaster catchmentRaster = _delineationData.CatchmentRaster;

            Pixel downstreamPxPoint = catchmentRaster.MapToPixel(downstreamWorldPoint);
            int ix = downstreamPxPoint.FloorX;
            int iy = downstreamPxPoint.FloorY;
            // A point outside the raster adds nothing and returns false.
            if (catchmentRaster.IsInside(ix, iy) == false)
                return false;

            bool pointIsInsideCatchment = catchmentRaster.IsCatchment(ix, iy);

            if (pointIsInsideCatchment)
            {
                // Get catchment number of current catchment
                int iCurrentCatchmentNo = catchmentRaster.GetCatchmentNumber(ix, iy);
                // Both the pixel list and the outlet are read before ClearCatchment, because once
                // the catchment is cleared they can no longer be looked up by number.
                List<Pixel> pixelsBeforeClearCatchment = catchmentRaster.GetPixelsByCatchmentNo(iCurrentCatchmentNo);
                Pixel outletPixelBeforeClearCatchment = catchmentRaster.GetOutletPixelByCatchmentNo(iCurrentCatchmentNo);

                // These neighbours of the new outlet that still belong to the current catchment
                // are the seeds used later to rebuild what remains of it.
                List<Pixel> eightAroundLocations = DirectionRaster.GetEightCompassDirectionPixels(new Pixel(ix, iy));
                List<Pixel> pixelsInsideCatchment = new List<Pixel>(8);
                foreach (Pixel eightPoint in eightAroundLocations)
                {
                    int ixEight = eightPoint.FloorX;
                    int iyEight = eightPoint.FloorY;
                    if (catchmentRaster.IsInside(ixEight, iyEight) && catchmentRaster.GetCatchmentNumber(ixEight, iyEight) == iCurrentCatchmentNo)
                        pixelsInsideCatchment.Add(eightPoint);
                }

                // An outlet refused in a lake leaves the catchment as it is
                if (allowCatchmentOutletInLake == false && _delineationData.LakeRaster.IsLake(ix, iy))
                    return false;
                catchmentRaster.ClearCatchment(iCurrentCatchmentNo);
                int newCatchmentNo = 0;
                if (catchmentRaster.AddCatchmentFromDownstreamPixel(allowCatchmentOutletInLake, ix, iy, ref newCatchmentNo) == false)
                    return false;

                DelineationData.CatchmentIdHash.Add(newCatchmentNo, catchmentID);

                // Traverse catchment
                newCatchmentShape = catchmentRaster.GetCatchmentShapeFromPixelInsideCatchment(ix, iy);

                updatedCatchmentShape = new WellKnownMultiPolygon();
                // The old id is read here because its hash entry is removed before the remainder
                // is re-added.
                updatedCatchmentId = DelineationData.CatchmentIdHash[iCurrentCatchmentNo] as string;

                // Every pixel of the old catchment not taken by the new one gets the temporary
                // number -999. This marks the remainder that has to be rebuilt.
                foreach (Pixel point in pixelsBeforeClearCatchment)
                {
                    int catchmentNo = catchmentRaster.GetCatchmentNumber(point.FloorX, point.FloorY);
                    if (catchmentNo != newCatchmentNo)
                        catchmentRaster.SetCatchmentNumber(-999, point.FloorX, point.FloorY);
                }

                // remade the existing catchment shape
                foreach (Pixel point in pixelsInsideCatchment)
                {
                    // Only -999 regions reached from a neighbour of the new outlet are traced.
                    // MarkPixelsInsidePolygon then renumbers them, so a region touching several
                    // neighbours is collected only once. Regions not reached are dropped by
                    // ClearCatchment(-999).
                    if (catchmentRaster.GetCatchmentNumber(point.FloorX, point.FloorY) == -999)
                    {
                        // traverse this catchmentshape
                        WellKnownMultiPolygon catchmentMP = catchmentRaster.GetCatchmentShapeFromPixelInsideCatchment(point.FloorX,
                                                                                         point.FloorY);
                        catchmentRaster.MarkPixelsInsidePolygon(catchmentMP, iCurrentCatchmentNo);
                        foreach (WellKnownPolygon polygon in catchmentMP.Polygons)
                        {
                            updatedCatchmentShape.Polygons.Add(polygon);
                        }
                    }
                }
                // Both the leftover markers and the temporary renumbering are cleared. The
                // remainder is then added again as one catchment from the collected polygons at
                // its old outlet.
                catchmentRaster.ClearCatchment(-999);
                catchmentRaster.ClearCatchment(iCurrentCatchmentNo);

                if (DelineationData.CatchmentIdHash.Contains(iCurrentCatchmentNo))
                    DelineationData.CatchmentIdHash.Remove(iCurrentCatchmentNo);
                int iOld = 0;
                catchmentRaster.AddCatchment(updatedCatchmentShape, catchmentRaster.PixelCoordToMapPoint(outletPixelBeforeClearCatchment.ix, outletPixelBeforeClearCatchment.iy), ref iOld);
                // AddCatchment returns the number it assigned, which may differ from
                // iCurrentCatchmentNo, so the old id is re-keyed under iOld.
                DelineationData.CatchmentIdHash.Add(iOld, updatedCatchmentId);
            }
            else
            {
                int iCatchmentNo = 0;
                if (catchmentRaster.AddCatchmentFromDownstreamPixel(allowCatchmentOutletInLake, ix, iy, ref iCatchmentNo) == false)
                    return false;

                DelineationData.CatchmentIdHash.Add(iCatchmentNo, catchmentID);

                // Traverse catchment
                newCatchmentShape = catchmentRaster.GetCatchmentShapeFromPixelInsideCatchment(ix, iy);

                // Only this path checks for a missing shape. The split path above returns true
                // even if a shape is null.
                if (newCatchmentShape == null)
                    return false;
            }
            
            return true;
        }

        /// <summary>
        /// Add catchment from a polygon catchment shape. Used in manual catchment splitting or merging
        /// </summary>
        /// <param name="catchmentShape"></param>
        /// <param name="outletPoint"></param>
        /// <param name="newCatchmentId"></param>
        /// <returns></returns>
        public bool AddNewCatchmentFromPolygon(WellKnownMultiPolygon catchmentShape, Point outletPoint, string newCatchmentId)
        {
            int iCatchmentNo = 0;
            // The number assigned by AddCatchment is returned through iCatchmentNo and becomes the
            // hash key for the new id.
            DelineationData.CatchmentRaster.AddCatchment(catchmentShape, outletPoint, ref iCatchmentNo);

            // There is not catchmentID as input, there is an new catchment ID, and newCatchmentId should pass into the CatchmentIdHash
            DelineationData.CatchmentIdHash.Add(iCatchmentNo, newCatchmentId);

            return true;
        }


        /// <summary>
        /// See if it is valid to add a catchment at mouse downstream point
        /// </summary>
        /// <param name="downstreamPoint"></param>
        /// <returns></returns>
        public bool CanAddCatchmentAtPoint(Point downstreamPoint)
        {
            bool flagCanAddCatchment = true;

            Pixel downstreamPixel = _delineationData.CatchmentRaster.MapToPixel(downstreamPoint.X, downstreamPoint.Y);

            /* Condition #1 - cannot add catchment if there is already an catchment outlet */
            if (_delineationData.CatchmentRaster.IsCatchmentOutlet(downstreamPixel))
                flagCanAddCatchment = false;

            /* Condition #2 - cannot add catchment if the pixel is undefined */
            float elevation = _delineationData.ElevationRaster.GetZValue(downstreamPixel);
            // DelVal is the stored marker for undefined cells, so an exact float comparison
            // matches it. Both conditions are always evaluated.
            if (elevation == _delineationData.ElevationRaster.DelVal)
                flagCanAddCatchment = false;

            return flagCanAddCatchment;
        }


        public void RemoveCatchment(string id)
        {
            CatchmentRaster catchmentRaster = _delineationData.CatchmentRaster;
            int iCatchmentNo = _delineationData.GetCatchmentNumberById(id);

            catchmentRaster.ClearCatchment(iCatchmentNo);
            _delineationData.CatchmentIdHash.Remove(iCatchmentNo);
        }


        /// <summary>
        /// 分水岭的编辑，拆分大分水岭或者和相邻的分水岭合并
        /// </summary>
        /// <param name="catchmentIdList"></param>
        /// <returns></returns>
        public List<WellKnownMultiPolygon> UpdateCatchmentShapesByOutlet(List<string> catchmentIdList)
        {
            // All outlets are collected and all catchments removed before any is re-added. This
            // way no old catchment still occupies pixels while the new ones are traced.
            List<WellKnownMultiPolygon> resultList = new List<WellKnownMultiPolygon>(catchmentIdList.Count);
            //存储idlist中的点数据
            List<Pixel> catchmentPixelList = new List<Pixel>(catchmentIdList.Count);

            foreach (string catchmentId in catchmentIdList)
            {
                //获取分水岭的编码
                int catchmentNum = DelineationData.GetCatchmentNumberById(catchmentId);
                //获取出口点
                Pixel catchmentPixel = DelineationData.CatchmentRaster.GetOutletPixelByCatchmentNo(catchmentNum);

                catchmentPixelList.Add(catchmentPixel);
                RemoveCatchment(catchmentId);
            }

            // Catchments are re-added in list order. An outlet lying inside a catchment added
            // earlier splits that catchment, so the order of catchmentIdList affects the result.
            // The bool result of each add is not checked.
            for (int i = 0; i < catchmentIdList.Count; i++)
            {
                Pixel outletPixel = catchmentPixelList[i];
                Point outletPoint = DelineationData.CatchmentRaster.PixelCoordToMapPoint(outletPixel.ix, outletPixel.iy);
                string id = catchmentIdList[i];
                // Lake outlets are allowed here, so an outlet that was accepted once is not
                // refused when it is re-added.
                bool allowCatchmentOutletInLake = true;
                AddCatchmentFromDownstreamPoint(outletPoint, id, allowCatchmentOutletInLake, out WellKnownMultiPolygon newCatchmentShape, out string updatedCatchmentId, out WellKnownMultiPolygon updatedCatchmentShape);
            }

            //最終的分水岭形状数据
            foreach (Pixel outletPixel in catchmentPixelList)
            {
                //查找对应分水岭的分水岭出口点的codeID
                WellKnownMultiPolygon catchmentMP = DelineationData.CatchmentRaster.GetCatchmentShapeFromPixelInsideCatchment(outletPixel.FloorX, outletPixel.FloorY);
                resultList.Add(catchmentMP);
            }

            return resultList;
        }

        /// <summary>
        /// 编辑分水岭，将分水岭edit -> 需要编辑的分水岭
        /// </summary>
        /// <param name="catchmentId"></param>
        /// <param name="newCatchmentShape"></param>
        public void UpdateCatchmentByPolygon(string catchmentId, WellKnownMultiPolygon newCatchmentShape)
        {
            CatchmentRaster catchmentRaster = _delineationData.CatchmentRaster;
            //获取编码格式的分水岭CodeId
            int catchmentNum = _delineationData.GetCatchmentNumberById(catchmentId);

            //获取出口点
            Pixel catchmentPixel = DelineationData.CatchmentRaster.GetOutletPixelByCatchmentNo(catchmentNum);
            // The outlet is taken before ClearCatchment, so the replacement catchment keeps the
            // same outlet and the same id.
            Point catchmentPoint = DelineationData.CatchmentRaster.PixelCoordToMapPoint(catchmentPixel.FloorX,
                catchmentPixel.FloorY);

            catchmentRaster.ClearCatchment(catchmentNum);
            _delineationData.CatchmentIdHash.Remove(catchmentNum);
            AddNewCatchmentFromPolygon(newCatchmentShape, catchmentPoint, catchmentId);
        }
    }
}
