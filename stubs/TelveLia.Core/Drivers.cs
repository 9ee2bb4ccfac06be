// A plain stand-in for the host framework TelveLia.Core, which no registry serves. It holds only
// what the driver uses; the host's own services are not rebuilt here.
using System.Data;
using System.Data.Common;
using TelveLia.Core.CoordinateSystem;
using TelveLia.Core.Geometry;

namespace TelveLia.Core.Data
{
    /// <summary>
    /// What the host looks for in a driver plug-in.
    /// </summary>
    public interface ICaltatraDriverFactory
    {
        ICaltatraDriver[]? CreateDrivers();
    }

    public interface ICaltatraDriver
    {
        Guid DriverId { get; }
        string Name { get; }
        string Description { get; }
        Task<bool> CanOpenAsync(string source, CancellationToken cancellationToken = default);
        Task<ICaltatraDataSource> OpenDataSourceAsync(string source, bool update, string? options = null, CancellationToken cancellationToken = default);
        string GetParamaterPrefix();
        string GetParamaterPrefix(string parameterName);
        string GetColumnPrefix();
        string GetColumnPrefix(string columnName);
        string GetDriverPrefix();
    }

    public abstract class CaltatraAbstractDbDriver : ICaltatraDriver
    {
        public abstract Guid DriverId { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract Task<bool> CanOpenAsync(string source, CancellationToken cancellationToken = default);
        public abstract Task<ICaltatraDataSource> OpenDataSourceAsync(string source, bool update, string? options = null, CancellationToken cancellationToken = default);
        public abstract string GetParamaterPrefix();
        public abstract string GetParamaterPrefix(string parameterName);
        public abstract string GetColumnPrefix();
        public abstract string GetColumnPrefix(string columnName);
        public abstract string GetDriverPrefix();

        /// <summary>
        /// Reads a named value from a "name=value;name=value" option list, ignoring case.
        /// </summary>
        protected static bool GetOptionsValue(string options, string optionName, out string? value)
        {
            value = (options ?? string.Empty).Split(';').Select(o => o.Split('='))
                .Where(p => p.Length == 2 && string.Equals(p[0].Trim(), optionName, StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1].Trim()).FirstOrDefault();
            return value != null;
        }
    }

    public interface ICaltatraDataSource
    {
        string Name { get; }
        IAsyncEnumerable<ICaltatraLayer> GetLayerAsync(CancellationToken cancellationToken = default);
    }

    public interface ICaltatraRelation
    {
    }

    public interface ICaltatraRelationalDataSource
    {
        Task<IReadOnlyList<ICaltatraRelation>> GetRelationAsync(string relationName, CancellationToken cancellationToken);
        Task<IReadOnlyList<ICaltatraRelation>> GetRelationAsync(string targetLayerName, string originLayerName, CancellationToken cancellationToken);
        Task<IReadOnlyList<ICaltatraRelation>> GetRelationsAsync(CancellationToken cancellationToken);
    }

    public interface ICaltatraSavePointManager
    {
        Task SaveAsync(string guid, CancellationToken cancellationToken = default);
        Task RollbackAsync(string guid, CancellationToken cancellationToken = default);
    }

    public interface ICaltatraEditManager
    {
        Task StartEditingAsync(CancellationToken cancellationToken = default);
        Task StopEditingAsync(bool save, CancellationToken cancellationToken = default);
    }

    public interface ICaltatraNetworkAnalyst
    {
        Task<ICaltatraLayer> CalculateDijkstraAsync(string layerName, string fields, string buffer, string srid,
            string x1, string y1, string x2, string y2, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// A data source over a database. The stand-in runs plain commands; it finds no relations
    /// and runs no SQL layer methods.
    /// </summary>
    public abstract class CaltatraAbstractDbDataSource : ICaltatraDataSource
    {
        protected CaltatraAbstractDbDataSource(string connectionString, ICaltatraDriver driver)
        {
            Driver = driver;
        }

        public ICaltatraDriver Driver { get; }
        public abstract string Name { get; }

        public abstract Task<CaltatraConnection> GetConnectionAsync(CancellationToken cancellationToken = default);
        public abstract Task<int> GetLayerCountAsync(CancellationToken cancellationToken = default);
        public abstract IAsyncEnumerable<ICaltatraLayer> GetLayerAsync(CancellationToken cancellationToken = default);
        public abstract Task<ICaltatraLayer> GetLayerAsync(string name, CancellationToken cancellationToken = default);
        public abstract Task<ICaltatraLayer> CreateLayerAsync(string name, ICaltatraCoordinateSystem coordinateSystem, CaltatraGeometryType geometryType, string options = null, CancellationToken cancellationToken = default);
        public abstract ICaltatraLayer ExecuteSQL(string sql);
        public abstract bool TestCapability(string capabilityName);

        public virtual Task<int> ExecuteNonQueryAsync(string commandText, CancellationToken cancellationToken = default)
            => RunAsync(commandText, cancellationToken, c => c.ExecuteNonQueryAsync(cancellationToken));

        public virtual Task<object> ExecuteScalarAsync(string commandText, CancellationToken cancellationToken = default)
            => RunAsync(commandText, cancellationToken, c => c.ExecuteScalarAsync(cancellationToken));

        public virtual Task<DataTable> ExecuteTableAsync(string commandText, CancellationToken cancellationToken = default)
            => RunAsync(commandText, cancellationToken, async c =>
            {
                DataTable table = new();
                using DbDataReader reader = await c.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                table.Load(reader);
                return table;
            });

        public virtual Task DeleteLayerAsync(string name, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public DbParameter CreateParameter(DbCommand command, string name, DbType type, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value;
            return parameter;
        }

        public Task<IReadOnlyList<ICaltatraRelation>> GetRelationAsync(string relationName, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<ICaltatraRelation>>([]);

        public Task<IReadOnlyList<ICaltatraRelation>> GetRelationAsync(string targetLayerName, string originLayerName, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<ICaltatraRelation>>([]);

        public Task<IReadOnlyList<ICaltatraRelation>> GetRelationsAsync(CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<ICaltatraRelation>>([]);

        protected bool CallMethodByReflection(string sql, out ICaltatraLayer layer)
        {
            layer = null;
            return false;
        }

        private async Task<T> RunAsync<T>(string commandText, CancellationToken cancellationToken, Func<DbCommand, Task<T>> run)
        {
            CaltatraConnection connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using (connection.ConfigureAwait(false))
            {
                DbCommand command = connection.CreateCommand();
                await using (command.ConfigureAwait(false))
                {
                    command.CommandText = commandText;
                    return await run(command).ConfigureAwait(false);
                }
            }
        }
    }
}
