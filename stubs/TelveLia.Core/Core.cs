// A plain stand-in for the host framework TelveLia.Core, which no registry serves. It holds only
// what the driver uses; the host's own services are not rebuilt here.
using System.Collections.Concurrent;
using TelveLia.Core.CoordinateSystem;
using TelveLia.Core.Geometry;

namespace TelveLia.Core
{
    /// <summary>
    /// Where the host registers its factories. The stand-in registers none.
    /// </summary>
    public static class CaltatraFactoryFinder
    {
        public static ICaltatraGeometryFactory GeometryFactory { get; set; }
        public static ICaltatraCoordinateSystemAuthorityFactory CoordinateSystemAuthorityFactory { get; set; }
        public static ICaltatraCoordinateSystemFactory CoordinateSystemFactory { get; set; }
    }

    /// <summary>
    /// Coordinate systems read from PostGIS, one per SRID.
    /// </summary>
    public static class CaltatraSrPg
    {
        private static readonly ConcurrentDictionary<int, ICaltatraCoordinateSystem> _systems = new();

        public static ICaltatraCoordinateSystem GetOrCargo(int srid) => _systems.GetOrAdd(srid, id => new CaltatraSr(id));
    }
}

namespace TelveLia.Core.CoordinateSystem
{
    public interface ICaltatraCoordinateSystem
    {
        int AuthorityCode { get; }
    }

    /// <summary>
    /// A coordinate system known only by its authority code.
    /// </summary>
    public class CaltatraSr : ICaltatraCoordinateSystem
    {
        public CaltatraSr(int authorityCode)
        {
            AuthorityCode = authorityCode;
        }

        public int AuthorityCode { get; }

        /// <summary>
        /// The geographic system (WGS 84, EPSG 4326).
        /// </summary>
        public static ICaltatraCoordinateSystem GetGeographic() => new CaltatraSr(4326);
    }

    public class CaltatraNullCoordinateSystem : ICaltatraCoordinateSystem
    {
        public int AuthorityCode => 0;
    }

    public interface ICaltatraCoordinateSystemAuthorityFactory
    {
        IEnumerable<ICaltatraCoordinateSystem> GetAvailableCoordinateSystemInfo();
        ICaltatraCoordinateSystem CreateCoordinateSystem(int authorityCode);
    }

    public interface ICaltatraCoordinateSystemFactory
    {
        ICaltatraCoordinateSystem CreateFromWkt(string wkt);
    }
}
