// A plain stand-in for the host framework TelveLia.Core, which no registry serves. It holds only
// what the driver uses; the host's own services are not rebuilt here.
using System.Collections.ObjectModel;
using TelveLia.Core.CoordinateSystem;

namespace TelveLia.Core.Geometry
{
    public enum CaltatraGeometryType
    {
        Unknown,
        None,
        Point,
        Line,
        Curve,
        LineString,
        Polygon,
        MultiPoint,
        MultiLineString,
        MultiPolygon,
        GeometryCollection,
    }

    public enum CaltatraSpatialRelation
    {
        Intersects,
        Within,
        Contains,
        Overlaps,
        Crosses,
        Touches,
        Equals,
        Disjoint,
    }

    public interface ICaltatraEnvelope
    {
    }

    public interface ICaltatraGeometryFactory
    {
        ICaltatraPolygon CreatePolygon(ICaltatraEnvelope envelope, ICaltatraCoordinateSystem coordinateSystem);
        ICaltatraEnvelope CreateEnvelope(ICaltatraCoordinateSystem coordinateSystem);
    }

    public interface ICaltatraCoordinate
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
    }

    public interface ICaltatraCoordinateList : IReadOnlyList<ICaltatraCoordinate>
    {
    }

    public interface ICaltatraLinearRingList : IReadOnlyList<ICaltatraLinearRing>
    {
    }

    public interface ICaltatraGeometry
    {
        CaltatraGeometryType GeometryType { get; }
        ICaltatraCoordinateSystem CoordinateSystem { get; set; }
        ICaltatraEnvelope Envelope { get; }
    }

    public interface ICaltatraPoint : ICaltatraGeometry, ICaltatraCoordinate
    {
    }

    public interface ICaltatraLineString : ICaltatraGeometry
    {
        ICaltatraCoordinateList Coordinates { get; }
    }

    public interface ICaltatraLinearRing : ICaltatraLineString
    {
    }

    public interface ICaltatraPolygon : ICaltatraGeometry
    {
        ICaltatraLinearRing Shell { get; }
        ICaltatraLinearRingList Holes { get; }
    }

    public interface ICaltatraGeometryCollection : ICaltatraGeometry
    {
        int Count { get; }
        ICaltatraGeometry this[int index] { get; }
    }

    public interface ICaltatraMultiPoint : ICaltatraGeometry
    {
        ICaltatraPoint this[int index] { get; }
    }

    public interface ICaltatraMultiLineString : ICaltatraGeometry
    {
        ICaltatraLineString this[int index] { get; }
    }

    public interface ICaltatraMultiPolygon : ICaltatraGeometry
    {
        ICaltatraPolygon this[int index] { get; }
    }

    /// <summary>
    /// The base of every geometry. The stand-in computes no envelope.
    /// </summary>
    public abstract class CaltatraGeometry : ICaltatraGeometry
    {
        public abstract CaltatraGeometryType GeometryType { get; }
        public ICaltatraCoordinateSystem CoordinateSystem { get; set; }
        public ICaltatraEnvelope Envelope => throw new NotSupportedException();
    }

    public class CaltatraCoordinateStorage : ICaltatraCoordinate
    {
        public CaltatraCoordinateStorage(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class CaltatraPoint : CaltatraGeometry, ICaltatraPoint
    {
        public CaltatraPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override CaltatraGeometryType GeometryType => CaltatraGeometryType.Point;
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class CaltatraPointCoordinate : CaltatraPoint
    {
        public CaltatraPointCoordinate(double x, double y, double z) : base(x, y, z)
        {
        }
    }

    public class CaltatraLineString : CaltatraGeometry, ICaltatraLineString
    {
        public CaltatraLineString(IList<ICaltatraCoordinate> coordinates)
        {
            Coordinates = new CoordinateList(coordinates);
        }

        public override CaltatraGeometryType GeometryType => CaltatraGeometryType.LineString;
        public ICaltatraCoordinateList Coordinates { get; }

        private sealed class CoordinateList(IList<ICaltatraCoordinate> items) : ReadOnlyCollection<ICaltatraCoordinate>(items), ICaltatraCoordinateList;
    }

    public class CaltatraLineStringStorage : CaltatraLineString
    {
        public CaltatraLineStringStorage(IList<ICaltatraCoordinate> coordinates) : base(coordinates)
        {
        }
    }

    public class CaltatraLineSegment : CaltatraLineString
    {
        public CaltatraLineSegment(ICaltatraCoordinate start, ICaltatraCoordinate end) : base([start, end])
        {
        }
    }

    public class CaltatraLinearRing : CaltatraLineString, ICaltatraLinearRing
    {
        public CaltatraLinearRing(IList<ICaltatraCoordinate> coordinates) : base(coordinates)
        {
        }
    }

    public class CaltatraPolygon : CaltatraGeometry, ICaltatraPolygon
    {
        public CaltatraPolygon(ICaltatraLinearRing shell, IList<ICaltatraLinearRing> holes)
        {
            Shell = shell;
            Holes = new RingList(holes);
        }

        public override CaltatraGeometryType GeometryType => CaltatraGeometryType.Polygon;
        public ICaltatraLinearRing Shell { get; }
        public ICaltatraLinearRingList Holes { get; }

        private sealed class RingList(IList<ICaltatraLinearRing> items) : ReadOnlyCollection<ICaltatraLinearRing>(items), ICaltatraLinearRingList;
    }

    public class CaltatraGeometryCollection : CaltatraGeometry, ICaltatraGeometryCollection
    {
        private readonly IReadOnlyList<ICaltatraGeometry> _geometries;

        public CaltatraGeometryCollection(IReadOnlyList<ICaltatraGeometry> geometries)
        {
            _geometries = geometries;
        }

        public override CaltatraGeometryType GeometryType => CaltatraGeometryType.GeometryCollection;
        public int Count => _geometries.Count;
        public ICaltatraGeometry this[int index] => _geometries[index];
    }

    public class GeometryCollectionStorage : CaltatraGeometryCollection
    {
        public GeometryCollectionStorage(IReadOnlyList<ICaltatraGeometry> geometries) : base(geometries)
        {
        }
    }

    public class CaltatraMultiPoint : CaltatraGeometryCollection, ICaltatraMultiPoint
    {
        public CaltatraMultiPoint(IReadOnlyList<ICaltatraPoint> points) : base(points)
        {
        }

        public override CaltatraGeometryType GeometryType => CaltatraGeometryType.MultiPoint;
        public new ICaltatraPoint this[int index] => (ICaltatraPoint)base[index];
    }

    public class MultiPointStorage : CaltatraMultiPoint
    {
        public MultiPointStorage(IReadOnlyList<ICaltatraPoint> points) : base(points)
        {
        }
    }

    public class CaltatraMultiLineString : CaltatraGeometryCollection, ICaltatraMultiLineString
    {
        public CaltatraMultiLineString(IReadOnlyList<ICaltatraLineString> lineStrings) : base(lineStrings)
        {
        }

        public override CaltatraGeometryType GeometryType => CaltatraGeometryType.MultiLineString;
        public new ICaltatraLineString this[int index] => (ICaltatraLineString)base[index];
    }

    public class MultiLineStringStorage : CaltatraMultiLineString
    {
        public MultiLineStringStorage(IReadOnlyList<ICaltatraLineString> lineStrings) : base(lineStrings)
        {
        }
    }

    public class CaltatraMultiPolygon : CaltatraGeometryCollection, ICaltatraMultiPolygon
    {
        public CaltatraMultiPolygon(IReadOnlyList<ICaltatraPolygon> polygons) : base(polygons)
        {
        }

        public override CaltatraGeometryType GeometryType => CaltatraGeometryType.MultiPolygon;
        public new ICaltatraPolygon this[int index] => (ICaltatraPolygon)base[index];
    }

    public class MultiPolygonStorage : CaltatraMultiPolygon
    {
        public MultiPolygonStorage(IReadOnlyList<ICaltatraPolygon> polygons) : base(polygons)
        {
        }
    }
}
