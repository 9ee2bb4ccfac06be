using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using TelveLia.Core.Geometry;
using Npgsql.Internal;
using Npgsql.Internal.Postgres;

namespace LayerMetadata
{
	internal sealed class GeometryTypeInfoResolverFactory : PgTypeInfoResolverFactory
    {
        private sealed class GeometryArrayTypeInfoResolver : GeometryTypeInfoResolver, IPgTypeInfoResolver
        {
            private TypeInfoMappingCollection arrayMappings;

            private TypeInfoMappingCollection GetArrayMappings() => arrayMappings ?? (arrayMappings = AddArrayMappings(new TypeInfoMappingCollection(this.GetMappings())));

            public GeometryArrayTypeInfoResolver(bool alternateAsDefault)
                : base(alternateAsDefault)
            {
            }

            public PgTypeInfo GetTypeInfo(Type type, DataTypeName? dataTypeName, PgSerializerOptions options)
            {
                return this.GetArrayMappings().Find(type, dataTypeName, options);
            }

            private static TypeInfoMappingCollection AddArrayMappings(TypeInfoMappingCollection collection)
            {
                string[] dataTypeNames = new string[2] { Queries.StringTable.GetString165(), Queries.StringTable.GetString166() };
                foreach (string dataTypeName in dataTypeNames)
                {
                    collection.AddArrayType<CaltatraGeometry>(dataTypeName);
                    collection.AddArrayType<CaltatraPoint>(dataTypeName);
                    collection.AddArrayType<CaltatraLineSegment>(dataTypeName);
                    collection.AddArrayType<CaltatraLineString>(dataTypeName);
                    collection.AddArrayType<CaltatraPolygon>(dataTypeName);
                    collection.AddArrayType<CaltatraMultiPoint>(dataTypeName);
                    collection.AddArrayType<CaltatraMultiLineString>(dataTypeName);
                    collection.AddArrayType<CaltatraMultiPolygon>(dataTypeName);
                    collection.AddArrayType<CaltatraGeometryCollection>(dataTypeName);
                }
                return collection;
            }
        }

        private class GeometryTypeInfoResolver : IPgTypeInfoResolver
        {
            private readonly bool alternateAsDefault;

            private TypeInfoMappingCollection mappings;
            protected TypeInfoMappingCollection GetMappings() => mappings ?? (mappings = AddMappings(new TypeInfoMappingCollection(), alternateAsDefault));

            public GeometryTypeInfoResolver(bool alternateAsDefault)
            {
                this.alternateAsDefault = alternateAsDefault;
            }

            public PgTypeInfo GetTypeInfo(Type type, DataTypeName? dataTypeName, PgSerializerOptions options)
            {
                return this.GetMappings().Find(type, dataTypeName, options);
            }

            private static TypeInfoMappingCollection AddMappings(TypeInfoMappingCollection collection, bool useAlternateAsDefault)
            {
                MatchRequirement primaryRequirement = ((!useAlternateAsDefault) ? MatchRequirement.Single : MatchRequirement.DataTypeName);
                MatchRequirement alternateRequirement = (useAlternateAsDefault ? MatchRequirement.Single : MatchRequirement.DataTypeName);
                string[] dataTypeNames = new string[2] { Queries.StringTable.GetString165(), Queries.StringTable.GetString166() };
                foreach (string dataTypeName in dataTypeNames)
                {
                    MatchRequirement matchRequirement = ((dataTypeName == Queries.StringTable.GetString165()) ? primaryRequirement : alternateRequirement);
                    collection.AddType<CaltatraGeometry>(dataTypeName, CreateGeometryInfo, matchRequirement);
                    collection.AddType<CaltatraPoint>(dataTypeName, CreatePointInfo, matchRequirement);
                    collection.AddType<CaltatraLineSegment>(dataTypeName, CreateLineSegmentInfo, matchRequirement);
                    collection.AddType<CaltatraLineString>(dataTypeName, CreateLineStringInfo, matchRequirement);
                    collection.AddType<CaltatraPolygon>(dataTypeName, CreatePolygonInfo, matchRequirement);
                    collection.AddType<CaltatraMultiPoint>(dataTypeName, CreateMultiPointInfo, matchRequirement);
                    collection.AddType<CaltatraMultiLineString>(dataTypeName, CreateMultiLineStringInfo, matchRequirement);
                    collection.AddType<CaltatraMultiPolygon>(dataTypeName, CreateMultiPolygonInfo, matchRequirement);
                    collection.AddType<CaltatraGeometryCollection>(dataTypeName, CreateGeometryCollectionInfo, matchRequirement);
                }
                return collection;
            }
            private static PgTypeInfo CreateGeometryInfo(PgSerializerOptions options, TypeInfoMapping mapping, bool requiresDataTypeName)
            {
                return TypeInfoMappingHelpers.CreateInfo(mapping, options, new PostgisGeometryConverter<CaltatraGeometry>(), null, true);
            }

            private static PgTypeInfo CreatePointInfo(PgSerializerOptions options, TypeInfoMapping mapping, bool requiresDataTypeName)
            {
                return TypeInfoMappingHelpers.CreateInfo(mapping, options, new PostgisGeometryConverter<CaltatraPoint>(), null, true);
            }

            private static PgTypeInfo CreateLineSegmentInfo(PgSerializerOptions options, TypeInfoMapping mapping, bool requiresDataTypeName)
            {
                return TypeInfoMappingHelpers.CreateInfo(mapping, options, new PostgisGeometryConverter<CaltatraLineSegment>(), null, true);
            }

            private static PgTypeInfo CreateLineStringInfo(PgSerializerOptions options, TypeInfoMapping mapping, bool requiresDataTypeName)
            {
                return TypeInfoMappingHelpers.CreateInfo(mapping, options, new PostgisGeometryConverter<CaltatraLineString>(), null, true);
            }

            private static PgTypeInfo CreatePolygonInfo(PgSerializerOptions options, TypeInfoMapping mapping, bool requiresDataTypeName)
            {
                return TypeInfoMappingHelpers.CreateInfo(mapping, options, new PostgisGeometryConverter<CaltatraPolygon>(), null, true);
            }

            private static PgTypeInfo CreateMultiPointInfo(PgSerializerOptions options, TypeInfoMapping mapping, bool requiresDataTypeName)
            {
                return TypeInfoMappingHelpers.CreateInfo(mapping, options, new PostgisGeometryConverter<CaltatraMultiPoint>(), null, true);
            }

            private static PgTypeInfo CreateMultiLineStringInfo(PgSerializerOptions options, TypeInfoMapping mapping, bool requiresDataTypeName)
            {
                return TypeInfoMappingHelpers.CreateInfo(mapping, options, new PostgisGeometryConverter<CaltatraMultiLineString>(), null, true);
            }

            private static PgTypeInfo CreateMultiPolygonInfo(PgSerializerOptions options, TypeInfoMapping mapping, bool requiresDataTypeName)
            {
                return TypeInfoMappingHelpers.CreateInfo(mapping, options, new PostgisGeometryConverter<CaltatraMultiPolygon>(), null, true);
            }

            private static PgTypeInfo CreateGeometryCollectionInfo(PgSerializerOptions options, TypeInfoMapping mapping, bool requiresDataTypeName)
            {
                return TypeInfoMappingHelpers.CreateInfo(mapping, options, new PostgisGeometryConverter<CaltatraGeometryCollection>(), null, true);
            }
        }

        private readonly bool alternateAsDefault;

        public GeometryTypeInfoResolverFactory(bool alternateAsDefault)
        {
            this.alternateAsDefault = alternateAsDefault;
        }

        public override IPgTypeInfoResolver CreateResolver()
        {
            return new GeometryTypeInfoResolver(alternateAsDefault);
        }

        public override IPgTypeInfoResolver CreateArrayResolver()
        {
            return new GeometryArrayTypeInfoResolver(alternateAsDefault);
        }

    }
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
	[DebuggerNonUserCode]
	internal class Messages
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
				{
					resourceMan = new ResourceManager("\u00A0.\u2002", typeof(Messages).Assembly);
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal Messages()
		{
		}

		internal static string GetResourceText01()
		{
			return ResourceManager.GetString(Queries.StringTable.GetString53(), resourceCulture);
		}

		internal static string GetResourceText02()
		{
			return ResourceManager.GetString(Queries.StringTable.GetString54(), resourceCulture);
		}

		internal static string GetResourceText03()
		{
			return ResourceManager.GetString(Queries.StringTable.GetString55(), resourceCulture);
		}

		internal static string GetResourceText04()
		{
			return ResourceManager.GetString(Queries.StringTable.GetString56(), resourceCulture);
		}

		internal static string GetResourceText05()
		{
			return ResourceManager.GetString(Queries.StringTable.GetString57(), resourceCulture);
		}

		internal static string GetResourceText06()
		{
			return ResourceManager.GetString(Queries.StringTable.GetString58(), resourceCulture);
		}

		internal static string GetResourceText07()
		{
			return ResourceManager.GetString(Queries.StringTable.GetString59(), resourceCulture);
		}

		internal static string GetResourceText08()
		{
			return ResourceManager.GetString(Queries.StringTable.GetString60(), resourceCulture);
		}

		internal static string GetResourceText09()
		{
			return ResourceManager.GetString(Queries.StringTable.GetString61(), resourceCulture);
		}

		internal static string GetResourceText10()
		{
			return ResourceManager.GetString(Queries.StringTable.GetString62(), resourceCulture);
		}

		internal static string GetResourceText11()
		{
			return ResourceManager.GetString(Queries.StringTable.GetString63(), resourceCulture);
		}
	}
}
