/*
 * Maps layer operations on a PostgreSQL table onto SQL: field changes, envelopes, searches,
 * indexes, metadata setters and styles. Each statement comes from a StringTable template, is
 * filled with the table name `_name`, and runs through DataSource. AutoIncrement and Renderer
 * compute their value on first read, block on an async helper to do so, and cache the result in
 * base fields. IsFlat decides whether a setter writes to the database: non-flat layers change only
 * local fields. Flat setters store the option with UpdateFieldOptionAsync first and then refresh
 * the layer registry with AddOrUpdateLayer. Schema changes run the SQL first, then the base
 * implementation, then InvalidateSchema.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelveLia.Core;
using TelveLia.Core.CoordinateSystem;
using TelveLia.Core.Data;
using TelveLia.Core.Data.Metadata;
using TelveLia.Core.Data.Media;
using TelveLia.Core.Data.Workspace;
using TelveLia.Core.Geometry;
using TelveLia.Core.Mapping;
using TelveLia.Core.Mapping.Drawing;
using TelveLia.Core.Utility;
using LayerMetadata;
using Queries;

namespace TelveLia.Driver.Pg
{
    /// <summary>
    /// Represents a stream/flat layer within a PostgreSQL data store.
    /// </summary>
    public class CaltatraPgLayer : CaltatraAbstractDbLayer, ICaltatraRepairable, ICaltatraLayerDecarator, ICaltatraMediaManager
    {
        #region ctor
        /// <summary>
        /// Initializes a new instance of the CaltatraPgLayer class.
        /// </summary>
        /// <param name="name">Layer name.</param>
        /// <param name="query">Table name.</param>
        /// <param name="dataSource">The PostgreSQL data source.</param>
        public CaltatraPgLayer(string name, string query, CaltatraPgDataSource dataSource)
            : base(name, query, dataSource)
        {

        }
        #endregion

        #region Implement ILayerDecorator

        /// <inheritdoc/>
        public override bool AutoIncrement
        {
            get
            {
                // Once `_autoIncrement` holds a value, it is returned without another query, so
                // the check runs at most once while the cache stays set.
                if (_autoIncrement != null)
                {
                    return (bool)_autoIncrement;
                }

                // Non-flat layers never query the database; they cache false straight away.
                if (IsFlat() == false)
                {
                    _autoIncrement = false;
                    return (bool)_autoIncrement;
                }

                // Blocks the calling thread on the async check. The value that DbConvert.ToBoolean
                // yields is cached for later reads.
                _autoIncrement = TestAutoIncrementAsync().GetAwaiter().GetResult();
                return (bool)_autoIncrement;
            }
        }

        /// <inheritdoc/>
        public override ICaltatraRenderer Renderer
        {
            get
            {
                // A renderer cached by an earlier read, or set while the style was loading, is
                // returned as is.
                if (_renderer != null)
                {
                    return _renderer;
                }

                if (IsFlat() == true)
                {
                    // For flat layers the stored style is read first. If loading leaves
                    // `_renderer` unset, the default below is used. That happens when there is no
                    // style row, when the style is empty, or when LoadStyleAsync swallows an
                    // error.
                    LoadStyleAsync().GetAwaiter().GetResult();
                }

                if (_renderer == null)
                {
                    // The fallback renderer is cached in the same field, so later reads reuse it.
                    _renderer = new CaltatraVectorRenderer(this);
                }

                return _renderer;
            }
        }

        /// <inheritdoc/>
        public override async Task CreateFieldAsync(ICaltatraFieldDefinition fieldDefn, CancellationToken cancellationToken = default)
        {
            // The name is normalized before it reaches SQL. The caller's definition object is
            // changed in place, so the base call and the caller both see the converted name.
            fieldDefn.FieldName = CaltatraPgConverter.ConvertAll(fieldDefn.FieldName, CaltatraPgConverter.ConvertType.Field);

            // Runs the per-type column statement with the first option and an empty second option.
            // The database change comes before the base class records the field, so if the
            // statement throws, the base call is never reached.
            await ExecuteFieldSqlAsync(fieldDefn, StringTable.GetString118(), string.Empty, cancellationToken).ConfigureAwait(false);
            await base.CreateFieldAsync(fieldDefn, cancellationToken).ConfigureAwait(false);

            // Drops the cached schema so the next Schema read shows the new column.
            InvalidateSchema();
        }

        /// <inheritdoc/>
        public override async Task AlterFieldAsync(int i, ICaltatraFieldDefinition fieldDefn, CancellationToken cancellationToken = default)
        {
            // Same in-place normalization as CreateFieldAsync, so the comparison below uses the
            // converted name.
            fieldDefn.FieldName = CaltatraPgConverter.ConvertAll(fieldDefn.FieldName, CaltatraPgConverter.ConvertType.Field);

            // 1. Resolve ACTUAL field definition from Schema
            InvalidateSchema();
            // Schema is rebuilt after the invalidation, so index i resolves against the table as
            // it is now, not a stale cached copy.
            var currentField = Schema.GetField(i);

            // 2. Rename if needed
            if (string.Compare(currentField.FieldName, fieldDefn.FieldName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                // Renames from the stored name to the converted one. Because the comparison
                // ignores case, names that differ only in case never trigger a rename.
                string sql = string.Format(StringTable.GetString102(), this._name, currentField.FieldName, fieldDefn.FieldName);
                await this.DataSource.ExecuteNonQueryAsync(sql, cancellationToken).ConfigureAwait(false);
            }

            // 3. Type change
            if (currentField.FieldType.GetTypeCode() != fieldDefn.FieldType.GetTypeCode())
            {
                // Runs only when the type code differs, and passes both option templates. A change
                // that keeps the same type code, such as a new Size on a String field, sends no
                // statement here.
                await ExecuteFieldSqlAsync(fieldDefn, StringTable.GetString103(), StringTable.GetString104(), cancellationToken).ConfigureAwait(false);
            }

            // The base update follows the SQL so its record matches the renamed and retyped
            // column. The schema is then invalidated again for the next read.
            await base.AlterFieldAsync(i, fieldDefn, cancellationToken).ConfigureAwait(false);
            InvalidateSchema();
        }

        /// <inheritdoc/>
        public override async Task<ICaltatraEnvelope> QueryEnvelopeAsync(ICaltatraQueryFilter queryFilter = null, CancellationToken cancellationToken = default)
        {
            // With no geometry column there is nothing to measure, so an empty envelope in the
            // layer's coordinate system is returned.
            if (string.IsNullOrEmpty(this.GeometryField))
            {
                return CaltatraFactoryFinder.GeometryFactory.CreateEnvelope(this.CoordinateSystem);
            }

            try
            {
                // A cloneable filter is copied, so the layer filters added below do not change the
                // caller's object. A null or non-cloneable filter is replaced by an empty one,
                // which drops its contents.
                ICaltatraQueryFilter filter = (queryFilter as ICloneable)?.Clone() as ICaltatraQueryFilter;
                if (filter == null)
                {
                    filter = new CaltatraQueryFilter();
                }

                //full queryFilter
                filter.Filters.AddRange(this.Filters.ToList());

                //full clause
                if (filter.Filters.Count == 0)
                {
                    // With no filters at all, one scalar query over the whole table is tried
                    // first. Its result is used only if it is a geometry; otherwise control falls
                    // through to the command path below.
                    string sql = String.Format(StringTable.GetString126(), this._name, this.GeometryField);

                    object res = await this.DataSource.ExecuteScalarAsync(sql, cancellationToken).ConfigureAwait(false);

                    var geo = res as ICaltatraGeometry;
                    if (geo != null)
                    {
                        // The coordinate system is attached before Envelope is read, so the
                        // envelope carries the layer's system.
                        geo.CoordinateSystem = this.CoordinateSystem;
                        return geo.Envelope;
                    }
                }

                // The connection and command are disposed when their blocks end. The scalar result
                // is read and turned into an envelope before that happens.
                CaltatraConnection connection = await DataSource.GetConnectionAsync(cancellationToken).ConfigureAwait(false);
                await using (connection.ConfigureAwait(false))
                {
                    DbCommand command = connection.CreateCommand();
                    await using (command.ConfigureAwait(false))
                    {
                        // Overwrites any field list on the cloned filter with an expression built
                        // from two StringTable parts around GeometryField. Prepare then sets up
                        // the command from this filter.
                        filter.Fields = string.Concat(StringTable.GetString127(), GeometryField, StringTable.GetString128());
                        using (CaltatraPgCommandBuilder commandBuilder = new CaltatraPgCommandBuilder(this, command, filter))
                        {
                            commandBuilder.Prepare();

                            object envelope = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);

                            var geo = envelope as ICaltatraGeometry;
                            if (geo == null)
                            {
                                // A null or non-geometry result yields an empty envelope instead
                                // of an error.
                                return CaltatraFactoryFinder.GeometryFactory.CreateEnvelope(this.CoordinateSystem);
                            }

                            geo.CoordinateSystem = this.CoordinateSystem;
                            return geo.Envelope;
                        }
                    }
                }
            }
            catch
            {
            }

            // Every path in the try block returns, so this line is reached only after an
            // exception, which is discarded. The base implementation then gets the caller's
            // original filter, not the merged clone.
            return await base.QueryEnvelopeAsync(queryFilter, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override async Task<ICaltatraFeatureReader> ExecuteFeatureReaderAsync(DbCommand command, CancellationToken cancellationToken = default)
        {
            // The command runs before a connection is fetched from DataSource. The connection, the
            // data reader and the command all go to CaltatraPgDbReader, with the same true flag
            // SearchAsync passes.
            DbDataReader dataReader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var connection = await this.DataSource.GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            return new CaltatraPgDbReader(connection, this, dataReader, command, true);
        }

        /// <inheritdoc/>
        public override async Task<ICaltatraFeatureReader> SearchAsync(ICaltatraQueryFilter queryFilter = null, CancellationToken cancellationToken = default)
        {
            // Cloned or replaced exactly as in QueryEnvelopeAsync, so the caller's filter is not
            // modified.
            ICaltatraQueryFilter filter = (queryFilter as ICloneable)?.Clone() as ICaltatraQueryFilter;
            if (filter == null)
            {
                filter = new CaltatraQueryFilter();
            }

            // The layer filters are appended after the caller's, so the command is built from both
            // sets.
            filter.Filters.AddRange(this.Filters.ToList());

            // On success this connection stays open and is passed to the returned reader together
            // with the command.
            var connection = await DataSource.GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            DbCommand command;

            try
            {
                command = connection.CreateCommand();

                using (CaltatraPgCommandBuilder commandBuilder = new CaltatraPgCommandBuilder(this, command, filter))
                {
                    // The reader is created inside the using block, so the command builder is
                    // disposed only after ExecuteReaderAsync has run.
                    commandBuilder.Prepare();

                    DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    return new CaltatraPgDbReader(connection, this, reader, command, true);
                }
            }
            catch (Exception)
            {
                // On failure the connection is disposed here before the exception is rethrown,
                // since no reader was returned to carry it.
                await connection.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <inheritdoc/>
        public override async Task<ICaltatraEdit> CreateEditAsync(CancellationToken cancellationToken = default)
        {
            // The connection is not disposed here; it is handed to CaltatraPgEdit and stays open
            // with the edit object.
            var connection = await DataSource.GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            var edit = new CaltatraPgEdit(connection, this);
            return edit;
        }

        /// <inheritdoc/>
        public override bool TestCapability(string capabilityName)
        {
            // Compares the name against the StringTable entries in turn, ignoring case. Twelve
            // entries answer true and the GetString40 entry answers false. Any other name,
            // including null, reaches the final false, because String.Compare never returns 0 for
            // null against a non-null string.
            if (String.Compare(capabilityName, StringTable.GetString36(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (String.Compare(capabilityName, StringTable.GetString37(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (String.Compare(capabilityName, StringTable.GetString38(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (String.Compare(capabilityName, StringTable.GetString39(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (String.Compare(capabilityName, StringTable.GetString40(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return false;
            }

            if (String.Compare(capabilityName, StringTable.GetString41(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (String.Compare(capabilityName, StringTable.GetString42(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (String.Compare(capabilityName, StringTable.GetString43(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (String.Compare(capabilityName, StringTable.GetString44(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (String.Compare(capabilityName, StringTable.GetString45(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (String.Compare(capabilityName, StringTable.GetString46(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (String.Compare(capabilityName, StringTable.GetString47(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            if (String.Compare(capabilityName, StringTable.GetString48(), StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Gets or sets the PostgreSQL data source for this layer.
        /// </summary>
        public virtual CaltatraPgDataSource DataSource
        {
            get
            {
                // The setter accepts any data source, but this getter casts it, so a value that is
                // not a CaltatraPgDataSource fails on the next read.
                return (CaltatraPgDataSource)this._dataSource;
            }

            set
            {
                // Stored in the base `_dataSource` field, which the getter casts on every read.
                this._dataSource = value;
            }
        }

        /// <inheritdoc />
        public async Task LoadAsync()
        {
            // Copies each metadata property into the base fields that back KeyField, GeometryField
            // and the other properties this class reads for its SQL. The registry must return an
            // entry for `_name`; a null result would throw at the first assignment.
            var metaData = await DataSource.GetLayerRegistry().GetLayerMetadataAsync(this._name).ConfigureAwait(false);

            this._keyField = metaData.KeyField;
            this._geometryField = metaData.GeometryField;
            this._geometryType = metaData.GeometryType;
            this._coordinateSystem = metaData.CoordinateSystem;
            this._classID = metaData.ClassId;
            this._alias = metaData.Alias;
            this._group = metaData.Group;
            this._description = metaData.Description;
            this._globalIdField = metaData.GlobalIdField;
            this._symbolizerField = metaData.SymbolizerField;
            this._labelSymbolizerField = metaData.LabelSymbolizerField;
            this._geometryLengthField = metaData.GeometryLengthField;
            this._geometryAreaField = metaData.GeometryAreaField;
            this._geometryXField = metaData.GeometryXField;
            this._geometryYField = metaData.GeometryYField;
            this._geometryZField = metaData.GeometryZField;
        }

        /// <inheritdoc/>
        public override async IAsyncEnumerable<ICaltatraIndex> GetIndexesAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Works in two phases. Index names are collected first, and that table is disposed
            // before the per-index column queries run.
            List<string> indexes = new List<string>();

            // The template is filled with the database name and search path from the data source's
            // connection string builder, plus the table name.
            string psql = string.Format(StringTable.GetString119(), DataSource.GetConnectionStringBuilder().Database, DataSource.GetConnectionStringBuilder().SearchPath, this._name);
            using (var dt = await DataSource.ExecuteTableAsync(psql, cancellationToken).ConfigureAwait(false))
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Column 0 of each row holds one index name.
                    indexes.Add(DbConvert.ToString(dr[0]));
                }
            }

            foreach (var index in indexes)
            {
                List<string> fieldsNames = new List<string>();
                bool unique = false;

                string sql = string.Format(StringTable.GetString120(), DataSource.GetConnectionStringBuilder().Database, DataSource.GetConnectionStringBuilder().SearchPath, this._name, index);
                using (var dt = await DataSource.ExecuteTableAsync(sql, cancellationToken).ConfigureAwait(false))
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        fieldsNames.Add(DbConvert.ToString(dr[0]));
                        // Column 1 is read on every row and only the last row's value is kept. An
                        // index whose column query returns no rows stays non-unique.
                        unique = DbConvert.ToBoolean(dr[1]);
                    }
                }

                List<ICaltatraFieldDefinition> fields = new List<ICaltatraFieldDefinition>();
                foreach (var fieldName in fieldsNames)
                {
                    // Names not found in the current Schema are skipped, so a yielded index may
                    // list fewer fields than the database reports, possibly none.
                    var f = Schema.GetField(fieldName);
                    if (f != null)
                    {
                        fields.Add(f);
                    }
                }

                // Yielded lazily: each index's column query runs only when the consumer advances.
                // The third constructor argument is always false.
                yield return new CaltatraIndex(index, fields.ToArray(), false, unique);
            }
        }

        /// <inheritdoc/>
        public override async Task AddIndexAsync(ICaltatraIndex index, CancellationToken cancellationToken = default)
        {
            // Index names go through the same converter as field names, in index mode.
            string indexName = CaltatraPgConverter.ConvertAll(index.Name, CaltatraPgConverter.ConvertType.Index);

            string unique = String.Empty;
            if (index.IsUnique == true)
            {
                unique = StringTable.GetString98();
            }

            string type = StringTable.GetString99();
            // The first field decides the index kind. A geometry first field switches to the other
            // StringTable type and clears unique, so a spatial index is never created unique.
            // Index.Fields must hold at least one entry, or this indexer throws.
            if (index.Fields[0].FieldType.GetTypeCode() == CaltatraDataTypeCode.Geometry)
            {
                type = StringTable.GetString100();
                unique = String.Empty;
            }

            string fieldNames = null;
            foreach (var fld in index.Fields)
            {
                // Each name is followed by the StringTable separator. TrimEnd(',') then strips
                // trailing commas from the joined list.
                fieldNames += fld.FieldName + StringTable.GetString5();
            }

            // With no fields, fieldNames stays null, and string.Format inserts it as an empty
            // placeholder.
            if (string.IsNullOrEmpty(fieldNames) == false)
            {
                fieldNames = fieldNames.TrimEnd(',');
            }

            // Placeholder order is unique keyword, index name, table name, index type, column
            // list.
            string sql = string.Format(StringTable.GetString101(), unique, indexName, this._name, type, fieldNames);
            await this.DataSource.ExecuteNonQueryAsync(sql, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Internal method to load style from database.
        /// </summary>
        private async Task LoadStyleAsync()
        {
            // Any exception is swallowed, so a failed load leaves `_renderer` as it was. The
            // Renderer getter then supplies its default.
            try
            {
                // The StringTable names are lower-cased before formatting, the same way
                // SetStyleAsync does, so reads and writes use matching identifiers.
                string sql = string.Format(StringTable.GetString122(),
                    StringTable.GetString73().ToLowerInvariant(),
                    StringTable.GetString123().ToLowerInvariant(),
                    StringTable.GetString124().ToLowerInvariant(),
                    this._name,
                    StringTable.GetString125().ToLowerInvariant(),
                    StringTable.GetString73().ToLowerInvariant());
                object style = await this.DataSource.ExecuteScalarAsync(sql).ConfigureAwait(false);

                // Only a byte array result is used; null or any other type leaves the style
                // unloaded.
                var s = style as byte[];
                if (s != null)
                {
                    // The bytes are decoded as UTF-8 and re-encoded into a MemoryStream for
                    // CaltatraLayerStyleReader. Empty content is skipped.
                    string layerAttributes = Encoding.UTF8.GetString(s);
                    if (string.IsNullOrEmpty(layerAttributes) == false)
                    {
                        using (var mem = new MemoryStream(Encoding.UTF8.GetBytes(layerAttributes)))
                        {
                            new CaltatraLayerStyleReader(this).Read(mem);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #region Private Programming

        /// <summary>
        /// Picks a per-type template and fills it with table name, firstOption, field name and
        /// secondOption. CreateFieldAsync passes one option and an empty string; AlterFieldAsync
        /// passes two. Int32/UInt32, Int64/UInt64, Int16/UInt16/Byte and Guid/TimeUUID each share
        /// one template. Only String also receives Size, as a fifth argument.
        /// </summary>
        internal async Task ExecuteFieldSqlAsync(ICaltatraFieldDefinition fieldDefinition, string firstOption, string secondOption, CancellationToken cancellationToken = default)
        {
            string sql = null;
            switch (fieldDefinition.FieldType.GetTypeCode())
            {
                case CaltatraDataTypeCode.Boolean: sql = String.Format(StringTable.GetString105(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
                case CaltatraDataTypeCode.Int32:
                case CaltatraDataTypeCode.UInt32: sql = String.Format(StringTable.GetString106(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
                case CaltatraDataTypeCode.Int64:
                case CaltatraDataTypeCode.UInt64: sql = String.Format(StringTable.GetString107(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
                case CaltatraDataTypeCode.Int16:
                case CaltatraDataTypeCode.UInt16:
                case CaltatraDataTypeCode.Byte: sql = String.Format(StringTable.GetString108(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
                case CaltatraDataTypeCode.Float: sql = String.Format(StringTable.GetString109(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
                case CaltatraDataTypeCode.Double: sql = String.Format(StringTable.GetString110(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
                case CaltatraDataTypeCode.Decimal: sql = String.Format(StringTable.GetString111(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
                case CaltatraDataTypeCode.String: sql = String.Format(StringTable.GetString112(), this._name, firstOption, fieldDefinition.FieldName, secondOption, fieldDefinition.Size); break;
                case CaltatraDataTypeCode.Date: sql = String.Format(StringTable.GetString113(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
                case CaltatraDataTypeCode.DateTime: sql = String.Format(StringTable.GetString114(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
                case CaltatraDataTypeCode.Guid:
                case CaltatraDataTypeCode.TimeUUID: sql = String.Format(StringTable.GetString115(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
                case CaltatraDataTypeCode.Binary: sql = String.Format(StringTable.GetString116(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
                case CaltatraDataTypeCode.Geometry: sql = String.Format(StringTable.GetString117(), this._name, firstOption, fieldDefinition.FieldName, secondOption); break;
            }

            await this.DataSource.ExecuteNonQueryAsync(sql, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the value of a named option from a "name=value;" option list.
        /// </summary>
        internal string ExtractOptionValue(string options, string optionName)
        {
            // Null or empty options yield an empty string. Example: for options "alias=Roads;
            // group=Base" and optionName "GROUP", the split on ';' gives " group=Base", which
            // trims and splits into "group" and "Base", and the case-insensitive match returns
            // "Base".
            if (string.IsNullOrEmpty(options))
            {
                return string.Empty;
            }

            foreach (string option in options.Trim().Split(';', StringSplitOptions.None))
            {
                // Entries without exactly one '=' are skipped, so a value that itself contains '='
                // is never found. Empty entries from a trailing ';' are ignored, and the first
                // matching key wins.
                string[] pair = option.Trim().Split('=', StringSplitOptions.None);
                if (pair.Length == 2)
                {
                    string key = pair[0].Trim();
                    string value = pair[1].Trim();
                    if (string.Compare(key, optionName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return value;
                    }
                }
            }

            // The same empty string comes back when the option is absent and when its value is
            // empty.
            return string.Empty;
        }

        /// <summary>
        /// Replaces a named option in the option list stored with the table.
        /// </summary>
        internal async Task UpdateFieldOptionAsync(string optionName, string optionValue, CancellationToken cancellationToken)
        {
            // Reads the table's current option string from the database, edits it in memory, and
            // writes the whole string back with the second statement.
            string sql = string.Format(StringTable.GetString95(), this._name);
            object res = await this.DataSource.ExecuteScalarAsync(sql, cancellationToken).ConfigureAwait(false);

            // Convert.ToString turns a null scalar into an empty string, so a table with no stored
            // options starts from empty text.
            string current = Convert.ToString(res);
            // The old entry is rebuilt with the same StringTable format as the new one, so the
            // Replace below can find it. If the option is absent, this builds the entry for an
            // empty value.
            string oldValue = ExtractOptionValue(current, optionName);
            string oldOption = string.Format(StringTable.GetString96(), optionName, oldValue);
            string newOption = string.Format(StringTable.GetString96(), optionName, optionValue);

            string options;
            if (string.IsNullOrEmpty(optionValue))
            {
                // An empty new value removes every occurrence of the old entry and stores nothing,
                // which deletes the option.
                options = current.Replace(oldOption, null);
            }
            else
            {
                // Otherwise the old entry is removed and the new one is appended at the end.
                // Example: changing group from G to H moves the group entry after all other
                // options.
                options = string.Concat(current.Replace(oldOption, null), newOption);
            }

            // Single quotes are doubled so the option text can sit inside a SQL string literal.
            sql = string.Format(StringTable.GetString97(), this._name, options.Replace("'", "''"));
            await this.DataSource.ExecuteNonQueryAsync(sql, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Fills the template with the search path, table name and KeyField, and reads the scalar
        /// as a boolean through DbConvert.ToBoolean. It takes no cancellation token, and the
        /// AutoIncrement getter blocks on it.
        /// </summary>
        private async Task<bool> TestAutoIncrementAsync()
        {
            string psql = string.Format(StringTable.GetString121(),
                DataSource.GetConnectionStringBuilder().SearchPath,
                this._name,
                this.KeyField);

            object res = await DataSource.ExecuteScalarAsync(psql).ConfigureAwait(false);
            return DbConvert.ToBoolean(res);
        }

        /// <summary>
        /// Sets the alias of this layer (Instance-only method).
        /// </summary>
        public async Task SetAliasAsync(string alias, CancellationToken cancellationToken = default)
        {
            // A null or empty alias falls back to the table name, so the stored alias is never
            // empty.
            if (string.IsNullOrEmpty(alias))
            {
                alias = this._name;
            }

            //Set locally
            this._alias = alias;

            //Save to backend
            if (IsFlat())
            {
                // The option is written before the registry update, so the registry picks up the
                // value just stored. Non-flat layers keep only the local field.
                await UpdateFieldOptionAsync(StringTable.GetString129(), alias, cancellationToken).ConfigureAwait(false);
                DataSource.GetLayerRegistry().AddOrUpdateLayer(this);
            }
        }

        /// <summary>
        /// Sets the Class ID for this layer (Instance-only method).
        /// </summary>
        public async Task SetClassIdAsync(Guid guid, CancellationToken cancellationToken = default)
        {
            //Set locally
            this._classID = guid;

            //Save to backend
            if (IsFlat())
            {
                // The Guid is stored in its default string form through the same option mechanism.
                await UpdateFieldOptionAsync(StringTable.GetString130(), guid.ToString(), cancellationToken).ConfigureAwait(false);
                DataSource.GetLayerRegistry().AddOrUpdateLayer(this);
            }
        }

        /// <summary>
        /// Sets the group of this layer (Instance-only method).
        /// </summary>
        public async Task SetGroupAsync(string group, CancellationToken cancellationToken = default)
        {
            //Set locally
            this._group = group;

            //Save to backend
            if (IsFlat())
            {
                // A null or empty group removes the option entry, because UpdateFieldOptionAsync
                // deletes options whose new value is empty.
                await UpdateFieldOptionAsync(StringTable.GetString137(), group, cancellationToken).ConfigureAwait(false);
                DataSource.GetLayerRegistry().AddOrUpdateLayer(this);
            }
        }

        /// <summary>
        /// Sets the description of this layer (Instance-only method).
        /// </summary>
        public async Task SetDescriptionAsync(string description, CancellationToken cancellationToken = default)
        {
            //Set locally
            this._description = description;

            //Save to backend
            if (IsFlat())
            {
                // As with the group, an empty description deletes the stored option instead of
                // saving an empty value.
                await UpdateFieldOptionAsync(StringTable.GetString134(), description, cancellationToken).ConfigureAwait(false);
                DataSource.GetLayerRegistry().AddOrUpdateLayer(this);
            }
        }

        /// <summary>
        /// Sets the geometry type of this layer (Instance-only method).
        /// </summary>
        public async Task SetGeometryTypeAsync(CaltatraGeometryType geometryType, CancellationToken cancellationToken = default)
        {
            // Save to backend
            if (IsFlat() == false)
            {
                // Non-flat layers take the new type locally, with no SQL and no registry update.
                this._geometryType = geometryType;
            }
            else
            {
                string format;
                string geometryTypeName = geometryType.ToString();
                // Unknown uses a different template from every other geometry type. The type is
                // matched by its enum name, ignoring case.
                if (string.Compare(geometryTypeName, CaltatraGeometryType.Unknown.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                {
                    format = StringTable.GetString135();
                }
                else
                {
                    format = StringTable.GetString136();
                }

                // string.Format writes the enum by its name, next to the table and geometry column
                // names.
                string sql = string.Format(format, this._name, this.GeometryField, geometryType);
                await this.DataSource.ExecuteNonQueryAsync(sql, cancellationToken).ConfigureAwait(false);

                //Set locally
                this._geometryType = geometryType;

                // The local field is set only after the statement succeeds, and the registry
                // refresh comes last.
                DataSource.GetLayerRegistry().AddOrUpdateLayer(this);
            }
        }

        /// <summary>
        /// Sets the coordinate system of this layer (Instance-only method).
        /// </summary>
        public async Task SetCoordinateSystemAsync(ICaltatraCoordinateSystem coordinateSystem, CancellationToken cancellationToken = default)
        {
            // Checks run in order: a layer with geometry type None throws first. Then a null
            // coordinate system, or one whose AuthorityCode is 0, throws.
            if (this.GeometryType == CaltatraGeometryType.None)
            {
                throw new Exception(Messages.GetResourceText03());
            }

            if (coordinateSystem == null || coordinateSystem.AuthorityCode == 0)
            {
                throw new Exception(Messages.GetResourceText04());
            }

            // Non-flat layers store the system locally and stop, with no SQL.
            if (IsFlat() == false)
            {
                this._coordinateSystem = coordinateSystem;
                return;
            }

            // For flat layers, every index found on the geometry column is dropped before the
            // column is changed. One spatial index is rebuilt at the end.
            await foreach (ICaltatraIndex index in this.FindIndexByFieldNameAsync(this.GeometryField, cancellationToken).WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                await this.DeleteIndexAsync(index.Name, cancellationToken).ConfigureAwait(false);
            }

            // Re-applies the current geometry type through SetGeometryTypeAsync, which runs its
            // own column statement and registry update before the SRID step.
            await this.SetGeometryTypeAsync(this.GeometryType, cancellationToken).ConfigureAwait(false);

            // The authority code is looked up in the database. An empty result throws the same
            // message as an invalid system; by then the geometry indexes have already been
            // dropped.
            string sql = string.Format(StringTable.GetString131(), coordinateSystem.AuthorityCode);
            object val = await this.DataSource.ExecuteScalarAsync(sql, cancellationToken).ConfigureAwait(false);

            string srid = DbConvert.ToString(val);
            if (string.IsNullOrEmpty(srid))
            {
                throw new Exception(Messages.GetResourceText04());
            }

            // Applies the looked-up srid to the geometry column of this table.
            sql = String.Format(StringTable.GetString132(), this._name, this.GeometryField, srid);
            await this.DataSource.ExecuteNonQueryAsync(sql, cancellationToken).ConfigureAwait(false);

            // This definition only describes the geometry column for AddIndexAsync. Its Geometry
            // type code makes AddIndexAsync choose the spatial index type and clear uniqueness.
            // The index name is the table name plus a StringTable suffix.
            CaltatraDataType dataType = new CaltatraDataTypeImp(CaltatraDataTypeCode.Geometry);
            ICaltatraFieldDefinition geometryField = new CaltatraFieldDefinition(this.GeometryField, dataType, false, true);
            ICaltatraIndex spatialIndex = new CaltatraIndex(string.Concat(this._name, StringTable.GetString133()), geometryField, false, false);
            await this.AddIndexAsync(spatialIndex, cancellationToken).ConfigureAwait(false);

            // The local system and the registry are updated only after every statement above has
            // succeeded.
            this._coordinateSystem = coordinateSystem;
            DataSource.GetLayerRegistry().AddOrUpdateLayer(this); //update cache
        }

        /// <summary>
        /// Sets the style of this layer (Instance-only method).
        /// </summary>
        public async Task SetStyleAsync(string style, CancellationToken cancellationToken = default)
        {
            // Unlike the other setters, this one does not check IsFlat and does not touch the
            // registry or `_renderer`. A renderer that is already cached stays in use.
            string format = StringTable.GetString138();
            // Uses the same lower-cased StringTable entries as LoadStyleAsync, with the driver's
            // parameter prefix in the third slot.
            string sql = string.Format(format,
                StringTable.GetString123().ToLowerInvariant(),
                StringTable.GetString73().ToLowerInvariant(),
                this.DataSource.Driver.GetParamaterPrefix(),
                StringTable.GetString124().ToLowerInvariant(),
                this._name,
                StringTable.GetString73().ToLowerInvariant());

            CaltatraConnection connection = await DataSource.GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using (connection.ConfigureAwait(false))
            {
                DbCommand command = connection.CreateCommand();
                await using (command.ConfigureAwait(false))
                {
                    command.CommandText = sql;
                    // The style goes in as a UTF-8 binary parameter rather than inline SQL text,
                    // matching the UTF-8 decode in LoadStyleAsync. A null style makes
                    // Encoding.UTF8.GetBytes throw.
                    command.Parameters.Add(this.DataSource.CreateParameter(command, StringTable.GetString139(), DbType.Binary, Encoding.UTF8.GetBytes(style)));
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        #endregion
    }
}
