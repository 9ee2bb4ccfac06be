/*
 * Exposes a PostgreSQL database as a layer data source. The constructor builds one pooled Npgsql
 * data source from the connection string, and every query path either borrows the open edit
 * transaction's connection or opens a new pooled connection through GetConnectionAsync. Text
 * commands are rewritten for case sensitivity before they reach the base class executors, so layer
 * lookup, layer creation and routing all share that step. StartEditingAsync must run before
 * SaveAsync, RollbackAsync and StopEditingAsync, because those use the transaction field it sets.
 * Created and deleted layers are mirrored into a layer metadata cache that lives as long as the
 * data source.
 */
using LayerMetadata;
using TelveLia.Core.CoordinateSystem;
using TelveLia.Core.Data;
using TelveLia.Core.Geometry;
using TelveLia.Core.Utility;
using Npgsql;
using Queries;
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;

namespace TelveLia.Driver.Pg
{
    public class CaltatraPgDataSource : CaltatraAbstractDbDataSource, ICaltatraRelationalDataSource, ICaltatraSavePointManager, ICaltatraEditManager, ICaltatraNetworkAnalyst
    {
        /// <summary>
        /// Holds the parsed settings after any prefix strip and application name override; Name and
        /// the schema-scoped layer queries read Host, Database and SearchPath from it.
        /// </summary>
        private readonly NpgsqlConnectionStringBuilder connectionStringBuilder;
        /// <summary>
        /// Built once in the constructor; both GetConnectionAsync and StartEditingAsync take their
        /// connections from it.
        /// </summary>
        private readonly NpgsqlDataSource dataSource;
        private readonly LayerMetadataCache layerCache;
        /// <summary>
        /// Set only between StartEditingAsync and StopEditingAsync; while it is set, every
        /// connection handed out runs its commands inside this one transaction.
        /// </summary>
        private NpgsqlTransaction transaction;

        //constructors
        public CaltatraPgDataSource(string connectionString, CaltatraPgDriver driver, string applicationName = null)
            : base(connectionString, driver)
        {
            string cleanConnectionString = connectionString;
            // When the string starts with the resource prefix, its first three characters are
            // dropped and the builder parses the remainder.
            if (connectionString.StartsWith(Messages.GetResourceText10()))
            {
                cleanConnectionString = connectionString.Remove(0, 3);
            }

            connectionStringBuilder = new NpgsqlConnectionStringBuilder(cleanConnectionString);
            // A null or empty application name leaves whatever the connection string already set.
            if (!string.IsNullOrEmpty(applicationName))
            {
                connectionStringBuilder.ApplicationName = applicationName;
            }
            // Reads the connection string after the application name override, so pooled
            // connections carry that name.
            NpgsqlDataSourceBuilder dataSourceBuilder = new NpgsqlDataSourceBuilder(connectionStringBuilder.ConnectionString);
            // Registered on the builder before Build, so the data source and every connection it
            // opens use this mapping.
            TypeMapperExtensions.WithResolverFactory(dataSourceBuilder, false);
            dataSource = dataSourceBuilder.Build();
            // Created last, after the connection fields are set, and given this data source.
            layerCache = new LayerMetadataCache(this);
        }

        //properties
        internal NpgsqlConnectionStringBuilder GetConnectionStringBuilder()
        {
            return connectionStringBuilder;
        }

        internal LayerMetadataCache GetLayerRegistry()
        {
            return layerCache;
        }

        //methods
        public override async Task<CaltatraConnection> GetConnectionAsync(CancellationToken cancellationToken = default)
        {
            // During an edit session no pooled connection is opened; the session's connection is
            // wrapped together with its transaction so commands join it.
            if (transaction != null)
            {
                return new CaltatraPgConnection(transaction.Connection, transaction);
            }

            // Outside a session each call opens a new pooled connection, which the caller must
            // dispose, as GetLayerAsync does with await using.
            NpgsqlConnection connection = await dataSource.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            return new CaltatraPgConnection(connection);
        }

        public override async Task<int> ExecuteNonQueryAsync(string commandText, CancellationToken cancellationToken = default)
        {
            // All three executor overrides apply the same rewrite, so SQL built by the layer
            // methods below is rewritten here rather than at each call site.
            commandText = CaltatraCharSetConverter.QueryCaseSensitive(commandText, false);
            return await base.ExecuteNonQueryAsync(commandText, cancellationToken).ConfigureAwait(false);
        }

        public override async Task<object> ExecuteScalarAsync(string commandText, CancellationToken cancellationToken = default)
        {
            commandText = CaltatraCharSetConverter.QueryCaseSensitive(commandText, false);
            return await base.ExecuteScalarAsync(commandText, cancellationToken).ConfigureAwait(false);
        }

        public override async Task<DataTable> ExecuteTableAsync(string commandText, CancellationToken cancellationToken = default)
        {
            commandText = CaltatraCharSetConverter.QueryCaseSensitive(commandText, false);
            return await base.ExecuteTableAsync(commandText, cancellationToken).ConfigureAwait(false);
        }

        public override string Name => string.Format(Messages.GetResourceText07(), connectionStringBuilder.Host, connectionStringBuilder.Database);

        public override async Task<int> GetLayerCountAsync(CancellationToken cancellationToken = default)
        {
            // The count query is scoped to the connection's search path, and the returned scalar
            // is converted to an int.
            string sql = string.Format(StringTable.GetString82(), connectionStringBuilder.SearchPath);

            object scalar = await ExecuteScalarAsync(sql, cancellationToken).ConfigureAwait(false);
            return DbConvert.ToInt32(scalar);
        }

        /// <summary>
        /// One connection and reader stay open for the whole enumeration and are closed only when
        /// the consumer finishes or disposes the enumerator. This query goes straight to the
        /// command, so it skips the case-sensitivity rewrite.
        /// </summary>
        public override async IAsyncEnumerable<ICaltatraLayer> GetLayerAsync([EnumeratorCancellation]CancellationToken cancellationToken = default)
        {
            CaltatraConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using (connection.ConfigureAwait(false))
            {
                DbCommand command = connection.CreateCommand();
                await using (command.ConfigureAwait(false))
                {
                    command.CommandText = string.Format(StringTable.GetString80(), connectionStringBuilder.SearchPath);
                    DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

                    await using (reader.ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            // The first column of each row is taken as a table name, and the layer
                            // is loaded before it is yielded.
                            string tableName = DbConvert.ToString(reader[0]);
                            CaltatraPgLayer layer = new CaltatraPgLayer(tableName, string.Empty, this);
                            await layer.LoadAsync().ConfigureAwait(false);

                            yield return layer;
                        }
                    }
                }
            }
        }

        public override async Task<ICaltatraLayer> GetLayerAsync(string name, CancellationToken cancellationToken = default)
        {
            // Diacritics are stripped before the lookup, so the returned layer carries the
            // stripped name, not the caller's.
            name = CaltatraCharSetConverter.RemoveDiacritics(name);
            string sql = string.Format(StringTable.GetString81(), connectionStringBuilder.SearchPath, name);
            object scalar = await ExecuteScalarAsync(sql, cancellationToken).ConfigureAwait(false);

            // A null scalar means no matching table, and the method returns null instead of
            // throwing.
            if (scalar is null)
                return null;

            CaltatraPgLayer rv = new CaltatraPgLayer(name, string.Empty, this);
            await rv.LoadAsync().ConfigureAwait(false);

            return rv;
        }

        public override async Task<ICaltatraLayer> CreateLayerAsync(string name, ICaltatraCoordinateSystem coordinateSystem, CaltatraGeometryType geometryType, string options = null, CancellationToken cancellationToken = default)
        {
            // The name is converted to table-name form first; the create statement, the index
            // names, the lookups and the returned layer all use the converted name.
            name = CaltatraPgConverter.ConvertAll(name, CaltatraPgConverter.ConvertType.Table);
            // Creates the table with two columns named by the lowercased strings 68 and 69, the
            // same names the two indexes below refer to.
            string sql = string.Format(StringTable.GetString67(), name, 
                StringTable.GetString68().ToLowerInvariant(), StringTable.GetString69().ToLowerInvariant());
            await ExecuteNonQueryAsync(sql, cancellationToken).ConfigureAwait(false);

            // The new table is read back through GetLayerAsync; if it is not found, nothing
            // further is created and null is returned.
            CaltatraPgLayer rv = await GetLayerAsync(name, cancellationToken).ConfigureAwait(false) as CaltatraPgLayer;

            if (rv is null)
                return null;

            //create index
            CaltatraDataTypeImp dataType = new CaltatraDataTypeImp(CaltatraDataTypeCode.Long);
            // The Long id column gets an index named after the layer plus one suffix, and the Guid
            // column below gets another index with a second suffix.
            CaltatraFieldDefinition fld = new CaltatraFieldDefinition(StringTable.GetString68().ToLowerInvariant(), dataType, false, true);
            CaltatraIndex index = new CaltatraIndex(name + StringTable.GetString70(), fld, false, true);
            await rv.AddIndexAsync(index, cancellationToken).ConfigureAwait(false);
            dataType = new CaltatraDataTypeImp(CaltatraDataTypeCode.Guid);
            fld = new CaltatraFieldDefinition(StringTable.GetString69().ToLowerInvariant(), dataType, false, true);
            index = new CaltatraIndex(name + StringTable.GetString71(), fld, false, true);
            await rv.AddIndexAsync(index, cancellationToken).ConfigureAwait(false);

            //set layer properties
            await rv.SetClassIdAsync(Guid.NewGuid(), cancellationToken).ConfigureAwait(false);
            // For Unknown geometry the layer stops after the indexes and the class id: it gets no
            // geometry field, geometry type, coordinate system or basic fields.
            if (geometryType == CaltatraGeometryType.Unknown)
            {
                layerCache.AddOrUpdateLayer(rv);
                return rv;
            }
            // The geometry column is always declared as MultiPolygon; the requested geometry type
            // is stored separately by SetGeometryTypeAsync.
            dataType = new CaltatraDataTypeImp(CaltatraDataTypeCode.MultiPolygon);
            fld = new CaltatraFieldDefinition(StringTable.GetString72().ToLowerInvariant(), dataType, false, true);
            await rv.CreateFieldAsync(fld, cancellationToken).ConfigureAwait(false);
            await rv.SetGeometryTypeAsync(geometryType, cancellationToken).ConfigureAwait(false); //after create geom field
            await rv.SetCoordinateSystemAsync(coordinateSystem, cancellationToken).ConfigureAwait(false); //after create geom field
            
            //create basic fields
            dataType = new CaltatraDataTypeImp(CaltatraDataTypeCode.Binary);
            fld = new CaltatraFieldDefinition(StringTable.GetString73().ToLowerInvariant(), dataType, false, true);
            await rv.CreateFieldAsync(fld, cancellationToken).ConfigureAwait(false);
            dataType = new CaltatraDataTypeImp(CaltatraDataTypeCode.Binary);
            fld = new CaltatraFieldDefinition(StringTable.GetString74().ToLowerInvariant(), dataType, false, true);
            await rv.CreateFieldAsync(fld, cancellationToken).ConfigureAwait(false);
            dataType = new CaltatraDataTypeImp(CaltatraDataTypeCode.Integer);
            fld = new CaltatraFieldDefinition(StringTable.GetString75().ToLowerInvariant(), dataType, false, true);
            await rv.CreateFieldAsync(fld, cancellationToken).ConfigureAwait(false);
            dataType = new CaltatraDataTypeImp(CaltatraDataTypeCode.Integer);
            fld = new CaltatraFieldDefinition(StringTable.GetString76().ToLowerInvariant(), dataType, false, true);
            await rv.CreateFieldAsync(fld, cancellationToken).ConfigureAwait(false);
            dataType = new CaltatraDataTypeImp(CaltatraDataTypeCode.Integer);
            fld = new CaltatraFieldDefinition(StringTable.GetString77().ToLowerInvariant(), dataType, false, true);
            await rv.CreateFieldAsync(fld, cancellationToken).ConfigureAwait(false);
            // MultiPoint, LineString and Polygon get no more fields. Any other type gets the field
            // named by string 78, and MultiLineString, Line and Curve also get the one named by
            // string 79. For example, Point gets only the first and Curve gets both.
            if (geometryType != CaltatraGeometryType.MultiPoint &&
                geometryType != CaltatraGeometryType.LineString &&
                geometryType != CaltatraGeometryType.Polygon &&
                geometryType != CaltatraGeometryType.Unknown)
            {
                dataType = new CaltatraDataTypeImp(CaltatraDataTypeCode.Integer);
                fld = new CaltatraFieldDefinition(StringTable.GetString78().ToLowerInvariant(), dataType, false, true);
                await rv.CreateFieldAsync(fld, cancellationToken).ConfigureAwait(false);
                if (geometryType == CaltatraGeometryType.MultiLineString ||
                    geometryType == CaltatraGeometryType.Line ||
                    geometryType == CaltatraGeometryType.Curve)
                {
                    dataType = new CaltatraDataTypeImp(CaltatraDataTypeCode.Integer);
                    fld = new CaltatraFieldDefinition(StringTable.GetString79().ToLowerInvariant(), dataType, false, true);
                    await rv.CreateFieldAsync(fld, cancellationToken).ConfigureAwait(false);
                }
            }

            // The cache gets this instance, but the caller gets a freshly loaded layer that
            // reflects every field added above.
            layerCache.AddOrUpdateLayer(rv);
            return await GetLayerAsync(name, cancellationToken).ConfigureAwait(false);
        }

        public override async Task DeleteLayerAsync(string name, CancellationToken cancellationToken = default)
        {
            // The cache entry is removed only after the base delete completes, so if that delete
            // throws, the entry stays.
            await base.DeleteLayerAsync(name, cancellationToken).ConfigureAwait(false);
            layerCache.RemoveLayer(name);
        }

        public override ICaltatraLayer ExecuteSQL(string sql)
        {
            // SQL that starts with the resource prefix is tried as a reflective method call first;
            // if that call reports false, the text falls through and is treated as plain SQL.
            if (sql.StartsWith(StringTable.GetString18()))
            {
                if (CallMethodByReflection(sql, out ICaltatraLayer layer))
                    return layer;
            }

            sql = CaltatraCharSetConverter.QueryCaseSensitive(sql, false);
            // Nothing runs here: the returned layer uses the rewritten SQL as both its name and
            // its query.
            return new CaltatraPgLayer(sql, sql, this);
        }

        public override bool TestCapability(string capabilityName)
        {
            // Eleven capability names are matched without regard to case; any other name,
            // including null, returns false.
            if (string.Compare(capabilityName, StringTable.GetString19(), StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            if (string.Compare(capabilityName, StringTable.GetString20(), StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            if (string.Compare(capabilityName, StringTable.GetString21(), StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            if (string.Compare(capabilityName, StringTable.GetString22(), StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            if (string.Compare(capabilityName, StringTable.GetString23(), StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            if (string.Compare(capabilityName, StringTable.GetString24(), StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            if (string.Compare(capabilityName, StringTable.GetString25(), StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            if (string.Compare(capabilityName, StringTable.GetString26(), StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            if (string.Compare(capabilityName, StringTable.GetString27(), StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            if (string.Compare(capabilityName, StringTable.GetString28(), StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            if (string.Compare(capabilityName, StringTable.GetString29(), StringComparison.OrdinalIgnoreCase) == 0)
                return true;

            return false;
        }

        public virtual async Task StartEditingAsync(CancellationToken cancellationToken = default)
        {
            // Only one session may be open at a time; a leftover transaction whose Connection is
            // null does not block a new one.
            if (transaction is not null && transaction.Connection is not null)
                throw new Exception(StringTable.GetString83());
            
            // The session's connection is owned by the transaction field until StopEditingAsync
            // disposes it.
            NpgsqlConnection connection = dataSource.CreateConnection();
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            
            transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task StopEditingAsync(bool save, CancellationToken cancellationToken = default)
        {
            // The session's transaction and the connection opened for it end here, even when the
            // commit or rollback throws.
            NpgsqlTransaction stopping = transaction;
            // The field is cleared before commit or rollback, so GetConnectionAsync goes back to
            // pooled connections even when either of them throws.
            transaction = null;
            await using (stopping.Connection.ConfigureAwait(false))
            await using (stopping.ConfigureAwait(false))
            {
                if (save)
                {
                    await stopping.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await stopping.RollbackAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public virtual async Task SaveAsync(string guid, CancellationToken cancellationToken = default)
        {
            // The guid is used as the savepoint name inside the session transaction, so
            // StartEditingAsync must have run first.
            await transaction.SaveAsync(guid, cancellationToken).ConfigureAwait(false);
        }

        public virtual async Task RollbackAsync(string guid, CancellationToken cancellationToken = default)
        {
            // Rolls back only to the named savepoint; the session transaction stays open for
            // further edits.
            await transaction.RollbackAsync(guid, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ICaltatraLayer> CalculateDijkstraAsync
            (string layerName, string fields, string buffer, string srid,
            string x1, string y1, string x2, string y2,
            CancellationToken cancellationToken = default)
        {
            // The same template snaps each coordinate pair to a network node id using the layer,
            // srid and buffer. For example, if x1,y1 resolves to 12 and x2,y2 to 40, the routing
            // template is then filled with the fields, the layer name, 12 and 40.
            string sql = string.Format(StringTable.GetString64(), layerName, x1, y1, srid, buffer);
            int sourceNode = DbConvert.ToInt32(await ExecuteScalarAsync(sql).ConfigureAwait(false));
            sql = string.Format(StringTable.GetString64(), layerName, x2, y2, srid, buffer);
            int targetNode = DbConvert.ToInt32(await ExecuteScalarAsync(sql).ConfigureAwait(false));

            // A null or empty field list is replaced by the default column list from string 65.
            if (string.IsNullOrEmpty(fields))
                fields = StringTable.GetString65();
            sql = string.Format(StringTable.GetString66(), fields, layerName, sourceNode, targetNode);

            // The route query is not run here; the layer is named after the network layer and uses
            // the routing SQL as its query.
            return new CaltatraPgLayer(layerName, sql, this);
        }


        /// <summary>
        /// These explicit interface implementations forward to the base class, so callers that go
        /// through the interface get the base relation lookups unchanged.
        /// </summary>
        Task<IReadOnlyList<ICaltatraRelation>> ICaltatraRelationalDataSource.GetRelationAsync(string relationName, CancellationToken cancellationToken)
        {
            return base.GetRelationAsync(relationName, cancellationToken);
        }

        Task<IReadOnlyList<ICaltatraRelation>> ICaltatraRelationalDataSource.GetRelationAsync(string targetLayerName, string originLayerName, CancellationToken cancellationToken)
        {
            return base.GetRelationAsync(targetLayerName, originLayerName, cancellationToken);
        }

        Task<IReadOnlyList<ICaltatraRelation>> ICaltatraRelationalDataSource.GetRelationsAsync(CancellationToken cancellationToken)
        {
            return base.GetRelationsAsync(cancellationToken);
        }
    }
}
