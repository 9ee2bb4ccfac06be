/*
 * Registers a geometry type-info resolver factory, created with the given enabled flag, on an
 * Npgsql type mapper, and returns the same mapper so calls can be chained.
 */
using TelveLia.Core;
using TelveLia.Core.CoordinateSystem;
using TelveLia.Core.Geometry;

using Npgsql.Internal;
using Npgsql.PostgresTypes;
using Npgsql.TypeMapping;

// ReSharper disable HeapView.BoxingAllocation
namespace LayerMetadata;

internal static class TypeMapperExtensions
{
    public static INpgsqlTypeMapper WithResolverFactory(this INpgsqlTypeMapper mapper, bool enabled = false)
    {
        mapper.AddTypeInfoResolverFactory(new GeometryTypeInfoResolverFactory(enabled));
        return mapper;
    }
}
