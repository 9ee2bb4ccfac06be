/*
 * Writes feature edits to a PostgreSQL layer. Insert and update first raise the layer's cancelable
 * "-ing" event, then reset the column and placeholder lists and call ExecuteAsync. ExecuteAsync
 * builds parameters for changed fields through MakeParameters, fills a StringTable SQL template,
 * runs it, clears the parameters and resets the change flags. The "-ed" event is raised after
 * that. Delete looks up the feature first so both events carry it, runs a formatted statement,
 * then drops the id from the selection set and removes its media.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using LayerMetadata;

using TelveLia.Core;
using TelveLia.Core.Caching;
using TelveLia.Core.Data;
using TelveLia.Core.Geometry;
using TelveLia.Core.Style;

using Npgsql;

using Queries;

namespace TelveLia.Driver.Pg;

/// <summary>
/// Class for editing PostgreSQL data
/// </summary>
public class CaltatraPgEdit : CaltatraAbstractEdit
{
    /// <summary>
    /// Driver of PostgreSQL
    /// </summary>
    private readonly CaltatraPgDriver _driver;

    /// <summary>
    /// Database Connection
    /// </summary>
    private readonly CaltatraConnection _connection;

    /// <summary>
    /// Column list to insert
    /// </summary>
    private List<string> _columns;

    /// <summary>
    /// Parameter list to insert
    /// </summary>
    private List<string> _parameters;

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="connection">The PostGIS connection</param>
    /// <param name="targetLayer">The target data source layer</param>
    public CaltatraPgEdit(CaltatraConnection connection, CaltatraAbstractDbLayer targetLayer)
        : base(targetLayer)
    {
        // The layer's driver must be a CaltatraPgDriver, or this cast throws InvalidCastException;
        // MakeParameters uses it for column and placeholder prefixes.
        _driver = (CaltatraPgDriver)_targetLayer.DataSource.Driver;
        // This instance takes ownership of the connection: Dispose and DisposeAsync dispose it, so
        // it must not be used elsewhere after that.
        _connection = connection;
    }

    /// <summary>
    /// Insert the feature to the datastore
    /// </summary>
    /// <param name="feature">Feature</param>
    /// <param name="cancellationToken">Process cancellation token</param>
    public override async Task InsertAsync(ICaltatraFeature feature, CancellationToken cancellationToken = default)
    {
        var eCancel = new CaltatraFeatureCancelEventArgs(feature);
        // Handlers can veto the insert through Cancel; a cancelled token also returns silently,
        // without throwing and without raising OnFeatureInserted.
        _targetLayer.OnFeatureInserting(this, eCancel);
        if (eCancel.Cancel || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Both lists are rebuilt on every call because MakeParameters appends to them, so stale
        // entries from an earlier edit would leak into this statement.
        _columns = [];
        _parameters = [];
        // When the key is generated, this call assigns the new FeatureId, so OnFeatureInserted
        // handlers see the new id.
        await ExecuteAsync(feature, TransactionType.Insert, cancellationToken)
            .ConfigureAwait(false);
        var e = new CaltatraFeatureEventArgs(feature);
        _targetLayer.OnFeatureInserted(this, e);
    }

    /// <summary>
    /// Update the feature
    /// </summary>
    /// <param name="feature">Feature</param>
    /// <param name="cancellationToken">Process cancellation token</param>
    public override async Task UpdateAsync(ICaltatraFeature feature, CancellationToken cancellationToken = default)
    {
        var eCancel = new CaltatraFeatureCancelEventArgs(feature);
        _targetLayer.OnFeatureUpdating(this, eCancel);
        if (eCancel.Cancel || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        _columns = [];
        _parameters = [];
        // An update with no changed fields returns early inside ExecuteAsync, but OnFeatureUpdated
        // is still raised.
        await ExecuteAsync(feature, TransactionType.Update, cancellationToken)
            .ConfigureAwait(false);
        var e = new CaltatraFeatureEventArgs(feature);
        _targetLayer.OnFeatureUpdated(this, e);
    }

    /// <summary>
    /// Delete the feature from datastore
    /// </summary>
    /// <param name="featureId">Feature id</param>
    /// <param name="cancellationToken">Process cancellation token</param>
    public override async Task DeleteAsync(int featureId, CancellationToken cancellationToken = default)
    {
        // The feature is fetched before the Deleting event so handlers get the whole feature, and
        // this lookup runs even if the delete is then cancelled.
        var feature = await _targetLayer.FindFeatureAsync(featureId, cancellationToken)
            .ConfigureAwait(false);
        var eCancel = new CaltatraFeatureCancelEventArgs(feature);
        _targetLayer.OnFeatureDeleting(this, eCancel);
        if (eCancel.Cancel || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        var command = _connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            // The template is filled as text with the table name, key field and id; no command
            // parameters are used for the delete.
            string q = string.Format(StringTable.GetString87(), _targetLayer.Name,
                    _targetLayer.KeyField, featureId);
            command.CommandText = q;
            await command.ExecuteNonQueryAsync(cancellationToken)
            .ConfigureAwait(false);
            // Selection and media cleanup run only after the statement has completed without
            // throwing.
            _targetLayer.SelectionSet.Remove(featureId);
            await _targetLayer.DeleteMediaByFeatureIdAsync(featureId, cancellationToken)
                .ConfigureAwait(false);

            var e = new CaltatraFeatureEventArgs(feature);
            _targetLayer.OnFeatureDeleted(this, e);
        }
    }

    /// <summary>
    /// dispose
    /// </summary>
    public override void Dispose()
    {
        _connection.Dispose();
    }

    /// <summary>
    /// dispose asynchronously
    /// </summary>
    /// <returns>Task</returns>
    public override async ValueTask DisposeAsync()
    {
        await _connection.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Execute the query of insert, update, delete
    /// </summary>
    /// <param name="sourceFeature">Source feature</param>
    /// <param name="transactionType">Transaction Type</param>
    /// <param name="cancellationToken">Process cancellation token</param>
    protected async Task ExecuteAsync(ICaltatraFeature sourceFeature, TransactionType transactionType,
            CancellationToken cancellationToken = default)
    {
        // The command is disposed when the using block ends, including on the early return for an
        // empty update.
        var command = _connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            // Parameters come from the calculated feature, but the key check, FeatureId and change
            // flags all use sourceFeature.
            ICaltatraFeature feature = CreateCalculatedFeature(sourceFeature, transactionType);
            MakeParameters(feature, command);
            string q = null;
            // generateKey can only become true on the insert path.
            bool generateKey = false;
            if (transactionType == TransactionType.Insert)
            {
                if (!string.IsNullOrEmpty(sourceFeature.Layer.KeyField))
                {
                    // A key is generated only when the layer has a key field and the feature has
                    // not set a value for it.
                    generateKey = !IsFieldSet(sourceFeature, sourceFeature.Layer.KeyField);
                }

                var fields = string.Join(StringTable.GetString88(), _columns.ToArray());
                var parameters = string.Join(StringTable.GetString88(), _parameters.ToArray());
                bool autoIncrement = _targetLayer.AutoIncrement;
                if (generateKey)
                {
                    // Both generated-key templates receive, in order, the table name, key field,
                    // joined columns and joined placeholders; only the auto-increment flag decides
                    // which template is used.
                    var query = autoIncrement
                        ? StringTable.GetString90()
                        : StringTable.GetString89();
                    q = string.Format(query, _targetLayer.Name, _targetLayer.KeyField,
                        fields, parameters);
                }
                else
                {
                    var query = StringTable.GetString91();
                    // For a supplied key, the GetString92 suffix is appended only on
                    // auto-increment layers; the format arguments are the table name, columns,
                    // placeholders, key field and FeatureId, in that order.
                    if (autoIncrement)
                    {
                        query += StringTable.GetString92();
                    }

                    q = string.Format(query, _targetLayer.Name, fields, parameters,
                        _targetLayer.KeyField, sourceFeature.FeatureId);
                }
            }
            else if (transactionType == TransactionType.Update)
            {
                // A feature with no changed field has nothing to set, so the update is a no-op.
                if (_columns.Count == 0)
                {
                    return;
                }

                var parameters = new List<string>();
                // Columns and parameters are paired by index, so both lists must stay the same
                // length and order as MakeParameters added them.
                for (int i = 0; i < _columns.Count; i++)
                {
                    // Each column is joined to its placeholder with the GetString93 text; two
                    // changed fields give two such pairs, which are then joined with the
                    // GetString88 separator.
                    parameters.Add(_columns[i] + StringTable.GetString93() + _parameters[i]);
                }

                var parameter = string.Join(StringTable.GetString88(), parameters.ToArray());
                var query = StringTable.GetString94();
                q = string.Format(query, _targetLayer.Name, parameter,
                    sourceFeature.Layer.KeyField, sourceFeature.FeatureId);
            }

            command.CommandText = q;

            if (generateKey && !string.IsNullOrEmpty(sourceFeature.Layer.KeyField))
            {
                // ExecuteScalarAsync returns the first column of the first row; Convert.ToInt32
                // turns, for example, a long 42 into 42, and a null result into 0.
                var newKey = await command.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false);
                sourceFeature.FeatureId = Convert.ToInt32(newKey);
            }
            else
            {
                await command.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            // The command's text and parameters are cleared before disposal so no value lingers on
            // it.
            command.CommandText = null;
            foreach (IDbDataParameter parameter in command.Parameters)
            {
                // Any disposable value that was placed in a parameter is disposed here, including
                // an object taken directly from the feature's field.
                if (parameter.Value is IDisposable disposable)
                {
                    disposable.Dispose();
                }

                parameter.Value = null;
                if (parameter is IDisposable disposableParameter)
                {
                    disposableParameter.Dispose();
                }
            }

            command.Parameters.Clear();
            // Every field of the source feature is marked unchanged, so a later UpdateAsync sends
            // only the edits made after this one.
            for (int i = 0; i < sourceFeature.FieldCount; i++)
            {
                sourceFeature.UnchangeField(i);
            }
        }
    }

    /// <summary>
    /// Only changed fields are handled; each one adds exactly one entry to _columns, _parameters
    /// and the command's parameters, in schema order, which keeps the three collections aligned by
    /// index.
    /// </summary>
    private void MakeParameters(ICaltatraFeature feature, IDbCommand command)
    {
        foreach (var field in feature.Schema.Fields)
        {
            string fieldName = field.FieldName;
            if (!feature.IsFieldChanged(fieldName))
            {
                continue;
            }

            var value = feature[fieldName];
            if (value == null)
            {
                // A null field value becomes DBNull so the parameter sends SQL NULL.
                value = DBNull.Value;
            }
            else if (value is ICaltatraGeometry geometry)
            {
                // A geometry needs a layer coordinate system with a non-zero authority code; the
                // throw happens before this field is added, but entries for earlier fields remain
                // in the lists.
                if (_targetLayer.CoordinateSystem is null ||
                    _targetLayer.CoordinateSystem.AuthorityCode == 0)
                {
                    throw new Exception(Messages.GetResourceText04());
                }

                // The geometry goes through GeometryTypeRule, then PolygonChangeOrientation, and
                // the value sent is the result of MultiGeometryConvert.
                GeometryTypeRule(geometry);
                PolygonChangeOrientation(geometry);
                value = MultiGeometryConvert(geometry);
            }
            else if (value is ICaltatraSymbolizer symbolizer)
            {
                // A symbolizer is stored as its SLD, and a null SLD is stored as NULL.
                var sld = symbolizer.ToSld();
                if (sld == null)
                {
                    sld = DBNull.Value;
                }

                value = sld;
            }

            // The comparison is ordinal, so a difference in letter case means the field is not
            // treated as the geometry field.
            bool isGeometryField = string.CompareOrdinal(fieldName, _targetLayer.GeometryField) == 0;
            _columns.Add(_driver.GetColumnPrefix(fieldName));
            _parameters.Add(_driver.GetParamaterPrefix(fieldName));
            var param = (NpgsqlParameter)command.CreateParameter();
            // The parameter name is the raw field name, while the SQL text uses the
            // driver-prefixed placeholder from GetParamaterPrefix.
            param.ParameterName = fieldName;
            if (isGeometryField)
            {
                // Only the layer's geometry field gets an explicit PostGIS geometry type; for
                // every other field, including other geometry values, Npgsql infers the type from
                // the value.
                param.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Geometry;
            }

            param.Value = value;
            param.Direction = ParameterDirection.Input;
            command.Parameters.Add(param);
        }
    }
}
