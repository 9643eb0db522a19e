// Stand-in for the maker's GIS library LANNOLOR.Solutions.GISManager, which no registry serves.
// It holds only the members that the delineation engine and its data layer call.
using System.Collections.Generic;
using LANNOLOR.Solutions.GISManager.Interfaces;

namespace LANNOLOR.Solutions.GISManager.Interfaces
{
    public interface IGeometry
    {
    }

    public interface IBaseFeature
    {
        object Id { get; set; }
        IGeometry Geometry { get; set; }
    }
}

namespace LANNOLOR.Solutions.GISManager.Common
{
    public enum GeometryType
    {
        LineString
    }

    public class Point
    {
        public double X;
        public double Y;

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class WellKnownLineString
    {
        public List<Point> Points = new List<Point>();

        public Geometry ToGeometry()
        {
            return new Geometry(this);
        }
    }

    // Closed rings of map points: the outer one first, then the holes
    public class WellKnownPolygon
    {
        public List<List<Point>> Rings = new List<List<Point>>();
    }

    public class WellKnownMultiPolygon
    {
        public List<WellKnownPolygon> Polygons = new List<WellKnownPolygon>();
    }

    // Wraps a well-known geometry object
    public class Geometry : IGeometry
    {
        private readonly object _wellKnown;

        public Geometry(object wellKnown)
        {
            _wellKnown = wellKnown;
        }

        public static object ToWellKnownGeometry(IGeometry geometry)
        {
            return ((Geometry)geometry)._wellKnown;
        }
    }

    public class BaseFeature : IBaseFeature
    {
        // The stand-in keeps only the id and the geometry
        public BaseFeature(GeometryType geometryType, string[] relationships)
        {
        }

        public object Id { get; set; }
        public IGeometry Geometry { get; set; }
    }
}
