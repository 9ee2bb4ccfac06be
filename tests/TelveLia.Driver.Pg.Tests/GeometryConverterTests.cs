/*
 * Checks a PostGIS geometry converter by having a live PostgreSQL server turn hex text into bytea,
 * then reading that column back as CaltatraGeometry. Each test passes hex to Read, which builds a
 * fresh data source whose added resolver maps CaltatraGeometry onto bytea through
 * PostgisGeometryConverter. Because bytea travels as its raw bytes, the converter sees exactly the
 * bytes the test wrote. The tests then assert on the shape and coordinate systems of the result.
 */
using LayerMetadata;
using Npgsql;
using Npgsql.Internal;
using Npgsql.Internal.Postgres;
using TelveLia.Core.Geometry;
using Xunit;

namespace TelveLia.Driver.Pg.Tests;

/// <summary>
/// Reads hand-built PostGIS binary values through the geometry converter. The converter is mapped
/// to bytea, whose binary form is the raw bytes, on the server named by TELVELIA_PG_TEST_CONNECTION.
/// </summary>
public class GeometryConverterTests
{
    [Fact]
    public void Read_EmptyPolygon_GivesPolygonWithEmptyShellAndNoHoles()
    {
        var polygon = Assert.IsAssignableFrom<ICaltatraPolygon>(Read("010300000000000000"));

        Assert.Empty(polygon.Shell.Coordinates);
        Assert.Empty(polygon.Holes);
    }

    [Fact]
    public void Read_CollectionWithSrid_GivesItsSystemToMembersWithoutOne()
    {
        // A collection in SRID 3857 holding POINT(1 2), whose header carries no SRID.
        var collection = Assert.IsAssignableFrom<ICaltatraGeometryCollection>(
            Read("0107000020110f000001000000" + "0101000000000000000000f03f0000000000000040"));

        Assert.Equal(3857, collection.CoordinateSystem.AuthorityCode);
        Assert.Equal(3857, collection[0].CoordinateSystem.AuthorityCode);
    }

    /// <summary>
    /// A new data source is built and disposed on every call, so no mapping state carries over
    /// between tests; a missing variable throws instead of skipping the test.
    /// </summary>
    private static CaltatraGeometry Read(string hex)
    {
        string connectionString = Environment.GetEnvironmentVariable("TELVELIA_PG_TEST_CONNECTION")
            ?? throw new InvalidOperationException("TELVELIA_PG_TEST_CONNECTION is not set");
        var builder = new NpgsqlDataSourceBuilder(connectionString);
        // This factory is what lets GetFieldValue<CaltatraGeometry> read a bytea column.
        builder.AddTypeInfoResolverFactory(new ByteaGeometryResolverFactory());
        using NpgsqlDataSource dataSource = builder.Build();
        using NpgsqlCommand command = dataSource.CreateCommand("SELECT decode(@hex, 'hex')");
        command.Parameters.AddWithValue("hex", hex);
        using NpgsqlDataReader reader = command.ExecuteReader();
        // The SELECT has no FROM, so it returns exactly one row.
        reader.Read();
        return reader.GetFieldValue<CaltatraGeometry>(0);
    }

    private sealed class ByteaGeometryResolverFactory : PgTypeInfoResolverFactory
    {
        public override IPgTypeInfoResolver CreateResolver() => new Resolver();

        /// <summary>
        /// Returning null offers no array mapping for this type.
        /// </summary>
        public override IPgTypeInfoResolver CreateArrayResolver() => null;

        private sealed class Resolver : IPgTypeInfoResolver
        {
            private readonly TypeInfoMappingCollection _mappings = new();

            public Resolver()
            {
                // DataTypeName matching means this mapping applies only when the column's type
                // name is bytea.
                _mappings.AddType<CaltatraGeometry>("bytea",
                    (options, mapping, _) => mapping.CreateInfo(options, new PostgisGeometryConverter<CaltatraGeometry>(), null, true),
                    MatchRequirement.DataTypeName);
            }

            public PgTypeInfo GetTypeInfo(Type type, DataTypeName? dataTypeName, PgSerializerOptions options)
                => _mappings.Find(type, dataTypeName, options);
        }
    }
}
