using LayerMetadata;
using TelveLia.Core.Data;
using Npgsql;
using Queries;


namespace TelveLia.Driver.Pg;


/// <summary>
/// PostgreSQL driver class, inherits from CaltatraAbstractDbDriver
/// </summary>
public class CaltatraPgDriver : CaltatraAbstractDbDriver
{
    private string? _applicationName = StringTable.GetString35();


    /// <summary>
    /// Driver's unique identifier.
    /// </summary>
    public override Guid DriverId => new(StringTable.GetString30());


    /// <summary>
    /// Driver's name.
    /// </summary>
    public override string Name => Messages.GetResourceText09();


    /// <summary>
    /// Driver's description.
    /// </summary>
    public override string Description => Messages.GetResourceText08();


    /// <summary>
    /// Can the driver open the specified data source? (usually used to check if the source is a file or a connection string)
    /// </summary>
    /// <param name="source"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public override async Task<bool> CanOpenAsync(string source, CancellationToken cancellationToken = default)
    {
        // A null message means success, so any prefix error or failed test connection makes this
        // return false.
        return await CheckConnectionAsync(source, null, cancellationToken).ConfigureAwait(false) == null;
    }


    /// <summary>
    /// Opens a new connection to the data source.
    /// </summary>
    /// <param name="source"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public override async Task<ICaltatraDataSource> OpenDataSourceAsync(string source, bool update, string? options = null, CancellationToken cancellationToken = default)
    {
        string? errorMessage;


        // Throws with the check's message rather than returning, so callers never receive a data
        // source for a source that failed the prefix or connection test.
        errorMessage = await CheckConnectionAsync(source, options, cancellationToken).ConfigureAwait(false);

        if (errorMessage != null)
        {
            throw new Exception(errorMessage);
        }

        CaltatraPgDataSource dataSource = new(source, this, _applicationName);
        CaltatraConnection connection = await dataSource.GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using (connection.ConfigureAwait(false))
        {
            // Existing layer tables are kept only when the first option key holds the expected
            // value or the whole options string equals the connection-test flag; every other case,
            // including null options, drops them.
            if (!((GetOptionsValue(options, StringTable.GetString84(), out string? optionValue)
                    && optionValue.Equals(StringTable.GetString85(), StringComparison.OrdinalIgnoreCase))
                || string.Compare(options, StringTable.GetString86(), StringComparison.OrdinalIgnoreCase) == 0)
                )
            {
                // This runs on every open that is not told to keep tables, so reopening a source
                // clears previously registered layers.
                await dataSource.GetLayerRegistry().DropTablesAsync().ConfigureAwait(false);
            }
        }


        return dataSource;
    }



    /// <summary>
    /// Returns the parameter prefix used in SQL queries for this driver.
    /// </summary>
    /// <returns></returns>
    public override string GetParamaterPrefix()
    {
        return StringTable.GetString31();
    }


    /// <summary>
    /// Returns the parameter prefix used in SQL queries for this driver with a specific parameter name.
    /// </summary>
    /// <param name="parameterName"></param>
    /// <returns></returns>
    public override string GetParamaterPrefix(string parameterName)
    {
        return string.Format(StringTable.GetString32(), parameterName);
    }


    /// <summary>
    /// Returns the column prefix used in SQL queries for this driver.
    /// </summary>
    /// <returns></returns>
    public override string GetColumnPrefix()
    {
        return StringTable.GetString33();
    }


    /// <summary>
    /// Returns the column prefix used in SQL queries for this driver with a specific column
    /// </summary>
    /// <param name="columnName"></param>
    /// <returns></returns>
    public override string GetColumnPrefix(string columnName)
    {
        // Lowercased after formatting, so mixed-case column names map to the lowercase identifiers
        // PostgreSQL uses for unquoted names.
        return string.Format(StringTable.GetString34(), columnName).ToLower();
    }


    /// <summary>
    /// Returns the driver prefix for this driver.
    /// </summary>
    /// <returns></returns>
    public override string GetDriverPrefix()
    {
        return Messages.GetResourceText10();
    }


    /// <summary>
    /// Name of the PostgreSQL application.
    /// </summary>
    public string? ApplicationName { get => _applicationName; set => _applicationName = value; }


    /// <summary>
    /// Checks if the connection to the PostgreSQL database can be established.
    /// </summary>
    /// <param name="source"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<string?> CheckConnectionAsync(string source, string? options, CancellationToken cancellationToken = default)
    {
        string? driverPrefix;


        driverPrefix = GetDriverPrefix();

        // The prefix comparison ignores case, and a source without it is rejected before any
        // connection is attempted.
        if (!source.StartsWith(driverPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return Messages.GetResourceText02();
        }

        // A live connection is attempted only when options exactly equal the test flag
        // (case-sensitive here); otherwise passing the prefix check alone counts as success.
        if (string.IsNullOrEmpty(options) || !options.Equals(StringTable.GetString86()))
        {
            return null;
        }


        NpgsqlConnectionStringBuilder connectionStringBuilder;
        NpgsqlConnection connection;


        try
        {
            // The driver prefix is stripped so Npgsql sees a plain connection string; a 5 second
            // timeout and no pooling keep the probe short and leave no pooled connection behind.
            connectionStringBuilder = new NpgsqlConnectionStringBuilder(source.Remove(0, driverPrefix.Length))
            {
                Timeout = 5,
                Pooling = false
            };
            connection = new();
            await using (connection.ConfigureAwait(false))
            {
                connection.ConnectionString = connectionStringBuilder.ConnectionString;
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a malformed connection string or cancellation, is reported as
            // its message rather than thrown.
            return ex.Message;
        }


        return null;
    }


} // class
