/*
 * Converts between the program's geometry types and PostGIS extended well-known binary (EWKB), as
 * a streaming Npgsql converter. Reading starts in ReadGeometry, which buffers and parses a header
 * (byte order, type and dimension flags, optional SRID), then ReadGeometryBody dispatches to a
 * reader for each type, and collections recurse back into ReadGeometry. Writing mirrors this:
 * GetSize measures the value with the GetXSize methods, and WriteGeometry emits a big-endian
 * header and dispatches to a writer for each type. Each sync and async entry point shares one code
 * path through an isAsync flag, so the buffer and flush helpers either block or await.
 */
using Queries;
using TelveLia.Core.CoordinateSystem;
using TelveLia.Core.Geometry;
using Npgsql.Internal;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LayerMetadata;

/// <summary>
/// Values read are cast from the general geometry to T, so a stored geometry whose runtime type
/// does not implement T fails at the cast in Read or ReadAsync with an InvalidCastException.
/// </summary>
internal class PostgisGeometryConverter<T> : PgStreamingConverter<T> where T : ICaltatraGeometry
{
    /// <summary>
    /// Byte sizes of the EWKB pieces: a 4-byte integer used for counts and SRIDs, a header of one
    /// byte-order byte plus a 4-byte flags word, and a collection header that adds a 4-byte member
    /// count to that header (5 + 4 = 9).
    /// </summary>
    private const int Int32Size = 4;
    private const int HeaderSize = 5;
    private const int CollectionHeaderSize = 9;
    /// <summary>
    /// One coordinate is two 8-byte doubles for X and Y, or three when Z is present (3 × 8 = 24).
    /// </summary>
    private const int XySize = 16;
    private const int XyzSize = 24;

    public PostgisGeometryConverter() : base(false)
    {
    }

    /// <summary>
    /// With isAsync false, every buffer call inside runs synchronously and returns a completed
    /// ValueTask, so the whole read finishes before GetResult, which only unwraps the value.
    /// </summary>
    public override T Read(PgReader reader)
    => (T)ReadGeometry(isAsync: false, reader, CancellationToken.None).GetAwaiter().GetResult();

    public override ValueTask<T> ReadAsync(
        PgReader reader,
        CancellationToken cancellationToken = default)
    {
        return ReadCore();

        // The local async function awaits the shared read and casts its general geometry result to
        // T.
        async ValueTask<T> ReadCore()
            => (T)await ReadGeometry(isAsync: true, reader, cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// writeState is only passed down to the members of geometry collections; none of the size
    /// methods assigns it.
    /// </summary>
    public override Size GetSize(SizeContext context, T value, ref object? writeState)
    => GetGeometrySize(context, value, ref writeState);

    /// <summary>
    /// Same synchronous pattern as Read: with isAsync false, the flush helper flushes in place, so
    /// the returned ValueTask is already complete.
    /// </summary>
    public override void Write(PgWriter writer, T value)
    => WriteGeometry(isAsync: false, writer, value).GetAwaiter().GetResult();

    public override ValueTask WriteAsync(
        PgWriter writer,
        T value,
        CancellationToken cancellationToken = default)
    => WriteGeometry(isAsync: true, writer, value, cancellationToken);

    /// <summary>
    /// Flags word of the EWKB header. The low three bits hold a type code from 1 to 7, so the type
    /// members are values rather than single bits and must be compared after masking with TypeMask.
    /// The top three bits of the 32-bit word mark an SRID, M and Z.
    /// </summary>
    [Flags]
    private enum GeometryFlags : uint
    {
        Point = 1U,
        LineString = 2U,
        Polygon = 3U,
        MultiPoint = 4U,
        MultiLineString = 5U,
        MultiPolygon = 6U,
        GeometryCollection = 7U,
        TypeMask = 7U,
        WithSrid = 536870912U,
        WithM = 1073741824U,
        WithZ = 2147483648U,
    }

    /// <summary>
    /// collectionSystem is null for a top-level value and is the enclosing collection's system when
    /// ReadGeometryCollection calls this for a member.
    /// </summary>
    private async ValueTask<ICaltatraGeometry> ReadGeometry(bool isAsync, PgReader reader, CancellationToken cancellationToken, ICaltatraCoordinateSystem? collectionSystem = null)
    {
        // The byte-order byte and the flags word are buffered together before either is read.
        await BufferAsync(isAsync, reader, HeaderSize, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Any nonzero byte means little-endian. The helpers reverse values in that order because
        // the reader's own integer and double reads are big-endian.
        bool littleEndian = reader.ReadByte() != 0;
        // The flags word is already in the value's own byte order, so it goes through ReadUInt32
        // with the flag that was just read.
        GeometryFlags flags = (GeometryFlags)ReadUInt32(reader, littleEndian);
        ICaltatraCoordinateSystem coordinateSystem;
        if (HasSrid(flags))
        {
            // The SRID follows the header only when WithSrid is set, and its four bytes need their
            // own buffering.
            await BufferAsync(isAsync, reader, Int32Size, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            int srid = ReadInt32(reader, littleEndian);
            // An SRID of 0 gets the same system as a value that carries no SRID.
            coordinateSystem = ((srid != 0) ? TelveLia.Core.CaltatraSrPg.GetOrCargo(srid) : collectionSystem ?? CaltatraSr.GetGeographic());
        }
        else
        {
            coordinateSystem = collectionSystem ?? CaltatraSr.GetGeographic();
        }

        // The system is passed to the body only so that ReadGeometryCollection can hand it to its
        // members as their fallback.
        ICaltatraGeometry geometry = await ReadGeometryBody(isAsync, reader, flags, littleEndian, cancellationToken, coordinateSystem).ConfigureAwait(continueOnCapturedContext: false);
        // The system is set only after the body is read. Members of a geometry collection go
        // through this method on their own: a member whose header carries an SRID takes its
        // own system, any other the collection's; outside a collection, no SRID means geographic.
        geometry.CoordinateSystem = coordinateSystem;
        return geometry;
    }

    private async ValueTask<ICaltatraGeometry> ReadGeometryBody(bool isAsync, PgReader reader, GeometryFlags flags, bool littleEndian, CancellationToken cancellationToken, ICaltatraCoordinateSystem coordinateSystem)
    {
        // Only the type code is compared, because masking drops the SRID, Z and M bits. After
        // masking, 0 is the only value that reaches the throw.
        return (flags & GeometryFlags.TypeMask) switch
        {
            GeometryFlags.Point => await ReadPoint(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false),
            GeometryFlags.LineString => await ReadLineString(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false),
            GeometryFlags.Polygon => await ReadPolygon(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false),
            GeometryFlags.MultiPoint => await ReadMultiPoint(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false),
            GeometryFlags.MultiLineString => await ReadMultiLineString(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false),
            GeometryFlags.MultiPolygon => await ReadMultiPolygon(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false),
            GeometryFlags.GeometryCollection => await ReadGeometryCollection(isAsync, reader, flags, littleEndian, cancellationToken, coordinateSystem).ConfigureAwait(continueOnCapturedContext: false),
            _ => throw UnknownGeometryType(),
        };
    }

    private async ValueTask<ICaltatraPoint> ReadPoint(bool isAsync, PgReader reader, GeometryFlags flags, bool littleEndian, CancellationToken cancellationToken)
    {
        ICaltatraCoordinate coordinate = await ReadCoordinate(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Z is 0.0 when the flags carry no Z. ReadCoordinate has already consumed any M value.
        return new CaltatraPointCoordinate(coordinate.X, coordinate.Y, coordinate.Z);
    }

    private async ValueTask<ICaltatraLineString> ReadLineString(bool isAsync, PgReader reader, GeometryFlags flags, bool littleEndian, CancellationToken cancellationToken)
    {
        // The body is a point count followed by that many coordinates, all of them sized by the
        // flags of this geometry's header.
        ICaltatraCoordinate[] coordinates = await ReadCoordinates(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        return new CaltatraLineStringStorage(coordinates);
    }

    private async ValueTask<ICaltatraLinearRing> ReadLinearRing(bool isAsync, PgReader reader, GeometryFlags flags, bool littleEndian, CancellationToken cancellationToken)
    {
        // Rings have no header of their own and use the enclosing polygon's flags and byte order.
        ICaltatraCoordinate[] coordinates = await ReadCoordinates(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        return new CaltatraLinearRing(coordinates);
    }

    private async ValueTask<ICaltatraPolygon> ReadPolygon(bool isAsync, PgReader reader, GeometryFlags flags, bool littleEndian, CancellationToken cancellationToken)
    {
        // The first ring is read as the shell and the remaining count - 1 become holes. An empty
        // polygon has no rings and gets an empty shell.
        await BufferAsync(isAsync, reader, Int32Size, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        int count = ReadInt32(reader, littleEndian);
        ICaltatraLinearRing shell = count == 0 ? new CaltatraLinearRing([]) : await ReadLinearRing(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Math.Max keeps the array length at 0 instead of -1 when count is 0. For example, count 3
        // gives 2 holes.
        ICaltatraLinearRing[] holes = new ICaltatraLinearRing[Math.Max(count - 1, 0)];
        for (int j = 0; j < holes.Length; j++)
        {
            holes[j] = await ReadLinearRing(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        return new CaltatraPolygon(shell, holes);
    }

    private async ValueTask<ICaltatraMultiPoint> ReadMultiPoint(bool isAsync, PgReader reader, GeometryFlags flags, bool littleEndian, CancellationToken cancellationToken)
    {
        await BufferAsync(isAsync, reader, Int32Size, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        int count = ReadInt32(reader, littleEndian);
        ICaltatraPoint[] points = new ICaltatraPoint[count];
        for (int j = 0; j < count; j++)
        {
            // Each member has its own five-byte header, so the member's byte order and flags, not
            // the multi-point's, decide how its coordinate is read.
            await BufferAsync(isAsync, reader, HeaderSize, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            bool pointLittleEndian = reader.ReadByte() != 0;
            GeometryFlags pointFlags = (GeometryFlags)ReadUInt32(reader, pointLittleEndian);
            points[j] = await ReadPoint(isAsync, reader, pointFlags, pointLittleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        return new MultiPointStorage(points);
    }

    private async ValueTask<ICaltatraMultiLineString> ReadMultiLineString(bool isAsync, PgReader reader, GeometryFlags flags, bool littleEndian, CancellationToken cancellationToken)
    {
        await BufferAsync(isAsync, reader, Int32Size, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        int count = ReadInt32(reader, littleEndian);
        ICaltatraLineString[] lineStrings = new ICaltatraLineString[count];
        for (int j = 0; j < count; j++)
        {
            // As in ReadMultiPoint, the member's own header byte order and flags govern its point
            // count and coordinates.
            await BufferAsync(isAsync, reader, HeaderSize, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            bool lineLittleEndian = reader.ReadByte() != 0;
            GeometryFlags lineFlags = (GeometryFlags)ReadUInt32(reader, lineLittleEndian);
            lineStrings[j] = await ReadLineString(isAsync, reader, lineFlags, lineLittleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        return new MultiLineStringStorage(lineStrings);
    }

    private async ValueTask<ICaltatraMultiPolygon> ReadMultiPolygon(bool isAsync, PgReader reader, GeometryFlags flags, bool littleEndian, CancellationToken cancellationToken)
    {
        await BufferAsync(isAsync, reader, Int32Size, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        int count = ReadInt32(reader, littleEndian);
        ICaltatraPolygon[] polygons = new ICaltatraPolygon[count];
        for (int j = 0; j < count; j++)
        {
            // Each polygon member's own flags decide the coordinate size for all of its rings.
            await BufferAsync(isAsync, reader, HeaderSize, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            bool polygonLittleEndian = reader.ReadByte() != 0;
            GeometryFlags polygonFlags = (GeometryFlags)ReadUInt32(reader, polygonLittleEndian);
            polygons[j] = await ReadPolygon(isAsync, reader, polygonFlags, polygonLittleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        return new MultiPolygonStorage(polygons);
    }

    private async ValueTask<ICaltatraGeometryCollection> ReadGeometryCollection(bool isAsync, PgReader reader, GeometryFlags flags, bool littleEndian, CancellationToken cancellationToken, ICaltatraCoordinateSystem coordinateSystem)
    {
        await BufferAsync(isAsync, reader, Int32Size, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        int count = ReadInt32(reader, littleEndian);
        ICaltatraGeometry[] geometries = new ICaltatraGeometry[count];
        for (int j = 0; j < count; j++)
        {
            // Members are full geometries read by recursion into ReadGeometry, so collections can
            // nest to any depth.
            geometries[j] = await ReadGeometry(isAsync, reader, cancellationToken, coordinateSystem).ConfigureAwait(continueOnCapturedContext: false);
        }

        return new GeometryCollectionStorage(geometries);
    }

    private async ValueTask<ICaltatraCoordinate> ReadCoordinate(bool isAsync, PgReader reader, GeometryFlags flags, bool littleEndian, CancellationToken cancellationToken)
    {
        // All doubles of one coordinate are buffered at once: 16, 24 or 32 bytes, depending on Z
        // and M.
        await BufferAsync(isAsync, reader, GetCoordinateSize(flags), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        double x = ReadDouble(reader, littleEndian);
        double y = ReadDouble(reader, littleEndian);
        double z = (HasZ(flags) ? ReadDouble(reader, littleEndian) : 0.0);
        if (HasM(flags))
        {
            // M is read only to move past it. Its value is dropped, so the resulting geometry
            // keeps no M.
            ReadDouble(reader, littleEndian);
        }

        return new CaltatraCoordinateStorage(x, y, z);
    }

    private async ValueTask<ICaltatraCoordinate[]> ReadCoordinates(bool isAsync, PgReader reader, GeometryFlags flags, bool littleEndian, CancellationToken cancellationToken)
    {
        await BufferAsync(isAsync, reader, Int32Size, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        int count = ReadInt32(reader, littleEndian);
        // A count of 0 gives an empty array. A negative count makes this allocation throw an
        // OverflowException.
        ICaltatraCoordinate[] coordinates = new ICaltatraCoordinate[count];
        for (int j = 0; j < count; j++)
        {
            coordinates[j] = await ReadCoordinate(isAsync, reader, flags, littleEndian, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        return coordinates;
    }

    /// <summary>
    /// Loads byteCount bytes before the fixed-size reads that follow. The synchronous branch
    /// returns a completed ValueTask, so callers can await in both modes.
    /// </summary>
    private ValueTask BufferAsync(bool isAsync, PgReader reader, int byteCount, CancellationToken cancellationToken)
    {
        if (isAsync)
        {
            return reader.BufferAsync(byteCount, cancellationToken);
        }

        reader.Buffer(byteCount);
        return default(ValueTask);
    }

    /// <summary>
    /// For example, the little-endian bytes 01 00 00 00 are read big-endian as 0x01000000, and
    /// reversing them gives 1.
    /// </summary>
    private uint ReadUInt32(PgReader reader, bool littleEndian)
    => littleEndian ? BinaryPrimitives.ReverseEndianness(reader.ReadUInt32()) : reader.ReadUInt32();

    private int ReadInt32(PgReader reader, bool littleEndian)
    => littleEndian ? BinaryPrimitives.ReverseEndianness(reader.ReadInt32()) : reader.ReadInt32();

    /// <summary>
    /// The double's bits are reversed as a 64-bit integer and then reinterpreted as a double, so
    /// the bit pattern is kept exactly.
    /// </summary>
    private double ReadDouble(PgReader reader, bool littleEndian)
    => littleEndian
    ? BitConverter.Int64BitsToDouble(BinaryPrimitives.ReverseEndianness(BitConverter.DoubleToInt64Bits(reader.ReadDouble())))
    : reader.ReadDouble();

    /// <summary>
    /// The exception is returned rather than thrown so that the switch expressions can use it in
    /// their throw arms.
    /// </summary>
    private Exception UnknownGeometryType() => new InvalidOperationException(StringTable.GetString49());

    /// <summary>
    /// Writes the header and then the body. This is also called for each member of a geometry
    /// collection, so those members carry full headers that include their own SRID.
    /// </summary>
    private async ValueTask WriteGeometry(bool isAsync, PgWriter writer, ICaltatraGeometry geometry, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The second switch below casts by GeometryType, so the geometry must implement the
        // interface that matches its reported type.
        GeometryFlags flags = geometry.GeometryType switch
        {
            CaltatraGeometryType.Point => GeometryFlags.Point,
            CaltatraGeometryType.LineString => GeometryFlags.LineString,
            CaltatraGeometryType.Polygon => GeometryFlags.Polygon,
            CaltatraGeometryType.MultiPoint => GeometryFlags.MultiPoint,
            CaltatraGeometryType.MultiLineString => GeometryFlags.MultiLineString,
            CaltatraGeometryType.MultiPolygon => GeometryFlags.MultiPolygon,
            CaltatraGeometryType.GeometryCollection => GeometryFlags.GeometryCollection,
            _ => throw UnknownGeometryType(),
        };

        // A nonzero authority code becomes the SRID, and 0 means the header carries none.
        // CoordinateSystem is dereferenced without a check, so it must be set.
        if (geometry.CoordinateSystem!.AuthorityCode != 0)
        {
            flags |= GeometryFlags.WithSrid;
        }

        // Z is detected by value, so a point whose Z is exactly 0 is written as 2D.
        if (geometry is ICaltatraPoint point && point.Z != 0d)
        {
            flags |= GeometryFlags.WithZ;
        }

        // A line string gets WithZ only when its coordinates agree on Z presence and the first has
        // a nonzero Z. A mixed list gets no Z flag here.
        if (geometry is ICaltatraLineString lineString && !HasMixedDimensions(lineString.Coordinates, out bool lineHasZ) && lineHasZ)
        {
            flags |= GeometryFlags.WithZ;
        }

        // For a polygon, only the shell's coordinates decide the Z flag.
        if (geometry is ICaltatraPolygon polygon && !HasMixedDimensions(polygon.Shell.Coordinates, out bool shellHasZ) && shellHasZ)
        {
            flags |= GeometryFlags.WithZ;
        }

        // Multi-geometries and collections never get WithZ on their own header, because their
        // members' headers carry it. The header is 5 bytes, or 9 with an SRID, and one flush check
        // covers all of it.
        int size = HasSrid(flags) ? HeaderSize + Int32Size : HeaderSize;
        if (writer.ShouldFlush(size))
        {
            await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        // Byte order 0 marks big-endian, which matches the writer's own integer and double writes,
        // so nothing is reversed when writing.
        writer.WriteByte(0);
        writer.WriteUInt32((uint)flags);
        if (HasSrid(flags))
        {
            writer.WriteInt32(geometry.CoordinateSystem!.AuthorityCode);
        }

        await (geometry.GeometryType switch
        {
            CaltatraGeometryType.Point => WritePoint(isAsync, writer, (ICaltatraPoint)geometry, cancellationToken),
            CaltatraGeometryType.LineString => WriteLineString(isAsync, writer, (ICaltatraLineString)geometry, cancellationToken),
            CaltatraGeometryType.Polygon => WritePolygon(isAsync, writer, (ICaltatraPolygon)geometry, cancellationToken),
            CaltatraGeometryType.MultiPoint => WriteMultiPoint(isAsync, writer, (ICaltatraMultiPoint)geometry, cancellationToken),
            CaltatraGeometryType.MultiLineString => WriteMultiLineString(isAsync, writer, (ICaltatraMultiLineString)geometry, cancellationToken),
            CaltatraGeometryType.MultiPolygon => WriteMultiPolygon(isAsync, writer, (ICaltatraMultiPolygon)geometry, cancellationToken),
            CaltatraGeometryType.GeometryCollection => WriteGeometryCollection(isAsync, writer, (ICaltatraGeometryCollection)geometry, cancellationToken),
            _ => throw UnknownGeometryType(),
        }).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Each double gets its own flush check. Z is written for each coordinate only when it is
    /// nonzero, while the header's WithZ comes from the whole list; the size methods throw for
    /// lists that mix 2D and 3D coordinates.
    /// </summary>
    private async ValueTask WriteCoordinate(bool isAsync, PgWriter writer, ICaltatraCoordinate coordinate, CancellationToken cancellationToken)
    {
        double z = coordinate.Z;
        if (writer.ShouldFlush(sizeof(double)))
        {
            await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        writer.WriteDouble(coordinate.X);
        if (writer.ShouldFlush(sizeof(double)))
        {
            await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        writer.WriteDouble(coordinate.Y);
        if (z != 0d)
        {
            if (writer.ShouldFlush(sizeof(double)))
            {
                await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            writer.WriteDouble(z);
        }
    }

    private async ValueTask WritePoint(bool isAsync, PgWriter writer, ICaltatraPoint point, CancellationToken cancellationToken)
    {
        // One flush check covers the whole 16- or 24-byte coordinate, so X, Y and Z are then
        // written back to back.
        if (writer.ShouldFlush(GetCoordinateSize(point.Z != 0d)))
        {
            await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        writer.WriteDouble(point.X);
        writer.WriteDouble(point.Y);
        if (point.Z != 0d)
        {
            writer.WriteDouble(point.Z);
        }
    }

    /// <summary>
    /// Rings are written here too, since WritePolygon passes its shell and holes. The body is the
    /// point count followed by each coordinate.
    /// </summary>
    private async ValueTask WriteLineString(bool isAsync, PgWriter writer, ICaltatraLineString lineString, CancellationToken cancellationToken)
    {
        if (writer.ShouldFlush(Int32Size))
        {
            await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        writer.WriteInt32(lineString.Coordinates.Count);
        foreach (ICaltatraCoordinate coordinate in lineString.Coordinates)
        {
            await WriteCoordinate(isAsync, writer, coordinate, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    private async ValueTask WritePolygon(bool isAsync, PgWriter writer, ICaltatraPolygon polygon, CancellationToken cancellationToken)
    {
        if (writer.ShouldFlush(Int32Size))
        {
            await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        // The shell is always written, so the ring count is 1 plus the number of holes and is
        // never below 1.
        writer.WriteInt32(1 + polygon.Holes.Count);
        await WriteLineString(isAsync, writer, polygon.Shell, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        foreach (ICaltatraLinearRing hole in polygon.Holes)
        {
            await WriteLineString(isAsync, writer, hole, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    private async ValueTask WriteMultiPoint(bool isAsync, PgWriter writer, ICaltatraMultiPoint multiPoint, CancellationToken cancellationToken)
    {
        int count = ((ICaltatraGeometryCollection)multiPoint).Count;
        if (writer.ShouldFlush(Int32Size))
        {
            await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        writer.WriteInt32(count);
        for (int j = 0; j < count; j++)
        {
            // Each member point gets a five-byte header with byte order 0 and its own Z flag but
            // no SRID. GetMultiPointSize measures the members without an SRID to match.
            if (writer.ShouldFlush(HeaderSize))
            {
                await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            writer.WriteByte(0);
            writer.WriteUInt32((uint)(multiPoint[j].Z != 0d ? GeometryFlags.Point | GeometryFlags.WithZ : GeometryFlags.Point));
            await WritePoint(isAsync, writer, multiPoint[j], cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    private async ValueTask WriteMultiLineString(bool isAsync, PgWriter writer, ICaltatraMultiLineString multiLineString, CancellationToken cancellationToken)
    {
        int count = ((ICaltatraGeometryCollection)multiLineString).Count;
        if (writer.ShouldFlush(Int32Size))
        {
            await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        writer.WriteInt32(count);
        for (int j = 0; j < count; j++)
        {
            // The member's Z flag comes from hasZ, which is set from its first coordinate.
            // GetLineStringSize rejects lists that mix dimensions.
            HasMixedDimensions(multiLineString[j].Coordinates, out bool hasZ);
            if (writer.ShouldFlush(HeaderSize))
            {
                await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            writer.WriteByte(0);
            writer.WriteUInt32((uint)(hasZ ? GeometryFlags.LineString | GeometryFlags.WithZ : GeometryFlags.LineString));
            await WriteLineString(isAsync, writer, multiLineString[j], cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    private async ValueTask WriteMultiPolygon(bool isAsync, PgWriter writer, ICaltatraMultiPolygon multiPolygon, CancellationToken cancellationToken)
    {
        int count = ((ICaltatraGeometryCollection)multiPolygon).Count;
        if (writer.ShouldFlush(Int32Size))
        {
            await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        writer.WriteInt32(count);
        for (int j = 0; j < count; j++)
        {
            // As for a top-level polygon, only the shell is looked at to set the member's Z flag.
            HasMixedDimensions(multiPolygon[j].Shell.Coordinates, out bool hasZ);
            if (writer.ShouldFlush(HeaderSize))
            {
                await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            writer.WriteByte(0);
            writer.WriteUInt32((uint)(hasZ ? GeometryFlags.Polygon | GeometryFlags.WithZ : GeometryFlags.Polygon));
            await WritePolygon(isAsync, writer, multiPolygon[j], cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    private async ValueTask WriteGeometryCollection(bool isAsync, PgWriter writer, ICaltatraGeometryCollection collection, CancellationToken cancellationToken)
    {
        int count = collection.Count;
        if (writer.ShouldFlush(Int32Size))
        {
            await FlushAsync(isAsync, writer, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        writer.WriteInt32(count);
        for (int j = 0; j < count; j++)
        {
            // Unlike the members of the multi-geometry types, each member here goes through
            // WriteGeometry and gets a complete header, including its own SRID.
            await WriteGeometry(isAsync, writer, collection[j], cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Pushes the buffered output. The sync branch flushes in place and returns a completed
    /// ValueTask.
    /// </summary>
    private ValueTask FlushAsync(bool isAsync, PgWriter writer, CancellationToken cancellationToken)
    {
        if (isAsync)
        {
            return writer.FlushAsync(cancellationToken);
        }

        writer.Flush();
        return default(ValueTask);
    }

    /// <summary>
    /// These sizes must stay in step with what the write methods emit, header included, because the
    /// length is sent ahead of the bytes.
    /// </summary>
    private Size GetGeometrySize(SizeContext context, ICaltatraGeometry geometry, ref object? writeState)
    {
        return geometry.GeometryType switch
        {
            CaltatraGeometryType.Point => GetPointSize((ICaltatraPoint)geometry),
            CaltatraGeometryType.LineString => GetLineStringSize((ICaltatraLineString)geometry),
            CaltatraGeometryType.Polygon => GetPolygonSize((ICaltatraPolygon)geometry),
            CaltatraGeometryType.MultiPoint => GetMultiPointSize((ICaltatraMultiPoint)geometry),
            CaltatraGeometryType.MultiLineString => GetMultiLineStringSize((ICaltatraMultiLineString)geometry),
            CaltatraGeometryType.MultiPolygon => GetMultiPolygonSize((ICaltatraMultiPolygon)geometry),
            CaltatraGeometryType.GeometryCollection => GetGeometryCollectionSize(context, (ICaltatraGeometryCollection)geometry, ref writeState),
            _ => throw UnknownGeometryType(),
        };
    }

    /// <summary>
    /// For example, a point with a nonzero Z and a nonzero SRID measures 5 + 24 + 4 = 33 bytes.
    /// includeSrid is false for multi-point members, whose headers are written without an SRID.
    /// </summary>
    private Size GetPointSize(ICaltatraPoint point, bool includeSrid = true)
    {
        bool hasZ = point.Z != 0d;
        Size size = Size.Create(HeaderSize + GetCoordinateSize(hasZ));
        if (includeSrid && point.CoordinateSystem!.AuthorityCode != 0)
        {
            size = size.Combine(Int32Size);
        }

        return size;
    }

    private Size GetLineStringSize(ICaltatraLineString lineString, bool includeSrid = true)
    {
        ICaltatraCoordinateList coordinates = lineString.Coordinates;
        // A list that mixes 2D and 3D coordinates throws before it is measured. For example, 3
        // coordinates without Z and no SRID give 5 + 4 + 3 × 16 = 57 bytes.
        if (HasMixedDimensions(coordinates, out var hasZ))
        {
            throw InvalidGeometry(StringTable.GetString50());
        }

        Size size = Size.Create(HeaderSize + Int32Size + coordinates.Count * GetCoordinateSize(hasZ));
        if (includeSrid && lineString.CoordinateSystem!.AuthorityCode != 0)
        {
            size = size.Combine(Int32Size);
        }

        return size;
    }

    private Size GetPolygonSize(ICaltatraPolygon polygon, bool includeSrid = true)
    {
        ICaltatraLinearRing shell = polygon.Shell;
        ICaltatraLinearRingList holes = polygon.Holes;
        // The shell comes first, then the holes, in the same order WritePolygon writes them.
        List<ICaltatraLinearRing> rings = [shell, .. holes];
        // This counts the header, the ring count and one point count per ring. For example, a 2D
        // polygon with a 4-point shell and one 4-point hole and no SRID gives 5 + 4 + 2 × 4 = 17,
        // plus 2 × 4 × 16 = 128, for 145 in total.
        Size size = Size.Create(HeaderSize + Int32Size + Int32Size * rings.Count);
        if (includeSrid && polygon.CoordinateSystem!.AuthorityCode != 0)
        {
            size = size.Combine(Int32Size);
        }

        bool hasZ = false;
        for (int j = 0; j < rings.Count; j++)
        {
            ICaltatraCoordinateList coordinates = rings[j].Coordinates;
            if (HasMixedDimensions(coordinates, out var ringHasZ))
            {
                throw InvalidGeometry(StringTable.GetString51());
            }

            // The first ring sets hasZ, and a later ring with a different dimension throws. For
            // example, with a 3D shell and a 2D hole, ring 0 sets hasZ to true; ring 1 has
            // ringHasZ false and j = 1, so it throws.
            if (hasZ != ringHasZ)
            {
                if (j != 0)
                {
                    throw InvalidGeometry(StringTable.GetString50());
                }

                hasZ = ringHasZ;
            }

            size = size.Combine(coordinates.Count * GetCoordinateSize(hasZ));
        }

        return size;
    }

    private Size GetMultiPointSize(ICaltatraMultiPoint multiPoint)
    {
        // The 9-byte collection header covers the outer header and the member count, and each
        // member adds its own 5-byte header and coordinate. For example, two 2D points with no
        // SRID give 9 + 2 × (5 + 16) = 51 bytes.
        Size size = Size.Create(CollectionHeaderSize);
        if (multiPoint.CoordinateSystem!.AuthorityCode != 0)
        {
            size = size.Combine(Int32Size);
        }

        int count = ((ICaltatraGeometryCollection)multiPoint).Count;
        for (int j = 0; j < count; j++)
        {
            size = size.Combine(GetPointSize(multiPoint[j], includeSrid: false));
        }

        return size;
    }

    private Size GetMultiLineStringSize(ICaltatraMultiLineString multiLineString)
    {
        Size size = Size.Create(CollectionHeaderSize);
        if (multiLineString.CoordinateSystem!.AuthorityCode != 0)
        {
            size = size.Combine(Int32Size);
        }

        int count = ((ICaltatraGeometryCollection)multiLineString).Count;
        for (int j = 0; j < count; j++)
        {
            // Members are measured without an SRID because WriteMultiLineString writes member
            // headers without one.
            size = size.Combine(GetLineStringSize(multiLineString[j], includeSrid: false));
        }

        return size;
    }

    private Size GetMultiPolygonSize(ICaltatraMultiPolygon multiPolygon)
    {
        Size size = Size.Create(CollectionHeaderSize);
        if (multiPolygon.CoordinateSystem!.AuthorityCode != 0)
        {
            size = size.Combine(Int32Size);
        }

        int count = ((ICaltatraGeometryCollection)multiPolygon).Count;
        for (int j = 0; j < count; j++)
        {
            // Members are measured without an SRID, matching the member headers that
            // WriteMultiPolygon writes.
            size = size.Combine(GetPolygonSize(multiPolygon[j], includeSrid: false));
        }

        return size;
    }

    private Size GetGeometryCollectionSize(SizeContext context, ICaltatraGeometryCollection collection, ref object? writeState)
    {
        Size size = Size.Create(CollectionHeaderSize);
        if (collection.CoordinateSystem!.AuthorityCode != 0)
        {
            size = size.Combine(Int32Size);
        }

        int count = collection.Count;
        for (int j = 0; j < count; j++)
        {
            // Members go through GetGeometrySize with their SRID included, which matches the full
            // header WriteGeometry gives each member. Nested collections recurse here.
            size = size.Combine(GetGeometrySize(context, collection[j], ref writeState));
        }

        return size;
    }

    /// <summary>
    /// Used on the write side, which never emits M: 16 bytes for XY and 24 for XYZ.
    /// </summary>
    private int GetCoordinateSize(bool hasZ)
    {
        if (!hasZ)
        {
            return XySize;
        }

        return XyzSize;
    }

    /// <summary>
    /// Used on the read side and counts M as well, so a coordinate with Z and M takes 16 + 8 + 8 =
    /// 32 bytes.
    /// </summary>
    private int GetCoordinateSize(GeometryFlags flags)
    {
        int size = XySize;
        if (HasZ(flags))
        {
            size += sizeof(double);
        }

        if (HasM(flags))
        {
            size += sizeof(double);
        }

        return size;
    }

    private bool HasSrid(GeometryFlags flags)
    {
        return (flags & GeometryFlags.WithSrid) != 0;
    }

    private bool HasZ(GeometryFlags flags)
    {
        return (flags & GeometryFlags.WithZ) != 0;
    }

    private bool HasM(GeometryFlags flags)
    {
        return (flags & GeometryFlags.WithM) != 0;
    }

    /// <summary>
    /// Reports whether Z presence, judged as Z != 0, varies across the list, and sets hasZ from the
    /// first coordinate. For example, Z values 5, 5, 0 give hasZ true and return true at index 2.
    /// An empty list returns false with hasZ false.
    /// </summary>
    private bool HasMixedDimensions(ICaltatraCoordinateList coordinates, out bool hasZ)
    {
        if (coordinates.Count == 0)
        {
            hasZ = false;
        }
        else
        {
            hasZ = coordinates[0].Z != 0d;
            for (int j = 1; j < coordinates.Count; j++)
            {
                if ((coordinates[j].Z != 0d) != hasZ)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The size methods use this to reject input. The message is a fixed prefix followed by the
    /// specific reason.
    /// </summary>
    private Exception InvalidGeometry(string message)
    => new ArgumentException(StringTable.GetString52() + message);
}
