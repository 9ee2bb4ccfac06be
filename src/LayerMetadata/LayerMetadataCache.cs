using TelveLia.Core;
using TelveLia.Core.CoordinateSystem;
using TelveLia.Core.Data;
using TelveLia.Core.Geometry;
using TelveLia.Core.Utility; // For DbConvert
using TelveLia.Driver.Pg;
using Queries;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LayerMetadata
{
	/// <summary>
	/// Manages fetching and caching of layer metadata from the PostgreSQL database asynchronously.
	/// </summary>
	internal class LayerMetadataCache
	{
		/// <summary>
		/// Supplies the connection string builder, whose SearchPath and Database are formatted into
		/// every query, and runs all table and scalar queries.
		/// </summary>
		private readonly CaltatraPgDataSource _dataSource; // Reference to the parent datasource
		/// <summary>
		/// Keyed by layer name with the dictionary's default, case-sensitive comparer, so names
		/// that differ only in case get separate entries.
		/// </summary>
		private readonly ConcurrentDictionary<string, CaltatraLayerMetadata> _metadataCache = new();

		/// <summary>
		/// Initializes a new instance of the <see cref="LayerMetadataCache"/> class.
		/// </summary>
		/// <param name="dataSource">The parent datasource.</param>
		public LayerMetadataCache(CaltatraPgDataSource dataSource)
		{
			_dataSource = dataSource;
		}

		/// <summary>
		/// Loads the metadata of all layers asynchronously.
		/// </summary>
		/// <returns>A task representing the asynchronous operation.</returns>
		public async Task LoadAllAsync()
		{
			// Fetch all metadata types in parallel
			await Task.WhenAll(
				LoadLayerNamesAsync(),
				InitializeKeyFieldsInfoAsync(null),
				InitializeGeometryInfoAsync(null),
				InitializeCoordinateSystemInfoAsync(null),
				LoadLayerPropertiesAsync(null),
				InitializeIdsInfoAsync(null)
			).ConfigureAwait(false);
		}

		/// <summary>
		/// Loads metadata only for a specific layer.
		/// </summary>
		/// <param name="layerName">The layer name.</param>
		/// <returns>A task.</returns>
		public async Task LoadLayerAsync(string layerName)
		{
			// Fetch metadata for the specific layer in parallel
			await Task.WhenAll(
				InitializeKeyFieldsInfoAsync(layerName),
				InitializeGeometryInfoAsync(layerName),
				InitializeCoordinateSystemInfoAsync(layerName),
				LoadLayerPropertiesAsync(layerName),
				InitializeIdsInfoAsync(layerName)
			).ConfigureAwait(false);
		}

		/// <summary>
		/// Gets the layer metadata for the specified layer name, fetching it if not already cached.
		/// </summary>
		/// <param name="layerName">The name of the layer.</param>
		/// <returns>A task that represents the asynchronous operation. The task result contains the layer metadata.</returns>
		public async Task<CaltatraLayerMetadata> GetLayerMetadataAsync(string layerName)
		{
			// Use GetOrAdd to ensure atomicity when fetching/adding metadata
			var isAdded = false;
			// The factory runs outside any lock and may run more than once under contention; only
			// one result is stored, so a flag set by a discarded call can still trigger a fetch
			// while another caller gets the same instance back.
			var metadata = _metadataCache.GetOrAdd(layerName, key => // key is the same as layerName here
			   {
				   isAdded = true;
				   return new CaltatraLayerMetadata { Name = layerName }; // Add a basic structure immediately
			   });

			// If the metadata was just created, fetch the details asynchronously
			// Note: This might lead to multiple concurrent fetches for the same layer if
			// multiple threads call this before the first fetch completes.
			if (isAdded)
				await LoadLayerAsync(layerName).ConfigureAwait(false);
			// The entry is returned after LoadLayerAsync, but the loaders write into whatever
			// instance is in the cache for the name; if the entry was removed or replaced
			// meanwhile, this instance may stay partly filled.
			return metadata;
		}

		/// <summary>
		/// Removes the specified layer metadata from the cache.
		/// </summary>
		/// <param name="layerName">The name of the layer to remove.</param>
		public void RemoveLayer(string layerName) => _metadataCache.TryRemove(layerName, out _);

		/// <summary>
		/// Clears the layers registered in the cache.
		/// </summary>
		/// <returns>A task representing the operation.</returns>
		public Task DropTablesAsync()
		{
			_metadataCache.Clear();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Adds or updates the layer metadata.
		/// </summary>
		/// <param name="layer">The layer.</param>
		public void AddOrUpdateLayer(ICaltatraLayer layer)
		{
			// The new instance is built eagerly even when the layer is already cached; an existing
			// entry is updated in place, so readers holding it see the change field by field, not
			// atomically. A fresh entry gets the layer's name.
			var metadata = _metadataCache.GetOrAdd(layer.Name, new CaltatraLayerMetadata { Name = layer.Name });
			metadata.KeyField = layer.KeyField;
			metadata.GeometryField = layer.GeometryField;
			metadata.GeometryType = layer.GeometryType;
			metadata.CoordinateSystem = layer.CoordinateSystem;
			metadata.ClassId = layer.ClassId;
			metadata.Alias = layer.Alias;
			metadata.Group = layer.Group;
			metadata.Description = layer.Description;
			metadata.GlobalIdField = layer.GlobalIdField;
			metadata.SymbolizerField = layer.SymbolizerField;
			metadata.LabelSymbolizerField = layer.LabelSymbolizerField;
			metadata.GeometryLengthField = layer.GeometryLengthField;
			metadata.GeometryAreaField = layer.GeometryAreaField;
			metadata.GeometryXField = layer.GeometryXField;
			metadata.GeometryYField = layer.GeometryYField;
			metadata.GeometryZField = layer.GeometryZField;
		}

		/// <summary>
		/// Escapes a value for use inside a single-quoted SQL string literal.
		/// </summary>
		/// <param name="value">The value to escape.</param>
		/// <returns>The escaped value.</returns>
		private static string EscapeLiteral(string value) => value.Replace("'", "''");

		/// <summary>
		/// Loads the names of all layers into the cache.
		/// </summary>
		private async Task LoadLayerNamesAsync()
		{
			// The search path is formatted straight into the query text, not escaped like layer
			// names are.
			var query = String.Format(StringTable.GetString150(), _dataSource.GetConnectionStringBuilder().SearchPath);
			using var table = await _dataSource.ExecuteTableAsync(query, default(CancellationToken)).ConfigureAwait(false);
			foreach (DataRow row in table.Rows)
			{
				var name = DbConvert.ToString(row[0]);
				// Name is set even on existing entries, so entries created by other loaders, which
				// leave Name unset, get it filled in here.
				_metadataCache.GetOrAdd(name, new CaltatraLayerMetadata()).Name = name;
			}
		}

		/// <summary>
		/// Loads the general layer properties (class id, alias, group, description).
		/// </summary>
		/// <param name="layerName">Optional name of the specific layer to fetch info for. If null, fetches for all layers.</param>
		/// <returns>A task that represents the asynchronous operation.</returns>
		public async Task LoadLayerPropertiesAsync(string layerName = null)
		{
			// Without a layer name the query returns rows for every layer; the optional suffix
			// narrows it to one name.
			string query = StringTable.GetString144();
			if (layerName != null)
				query += String.Format(StringTable.GetString145(), EscapeLiteral(layerName));
			using var table = await _dataSource.ExecuteTableAsync(query, default(CancellationToken)).ConfigureAwait(false);
			foreach (DataRow row in table.Rows)
			{
				var name = DbConvert.ToString(row[0]);
				var rawProperties = DbConvert.ToString(row[1]);
				var metadata = _metadataCache.GetOrAdd(name, new CaltatraLayerMetadata());
				// Properties are stored as "key=value" pairs separated by ';'. For example "a=1; b
				// = x" yields keys "a" and "b"; a part with no '=' or with two or more is skipped
				// without error.
				foreach (var part in rawProperties.Trim().Split(';'))
				{
					var pair = part.Trim().Split('=');
					if (pair.Length != 2)
						continue;
					var key = pair[0].Trim();
					var value = pair[1].Trim();
					// Guid.Parse throws on a malformed value, which aborts the whole load because
					// this method has no catch.
					if (string.Compare(key, StringTable.GetString130(), StringComparison.OrdinalIgnoreCase) == 0)
						metadata.ClassId = Guid.Parse(value);
					else if (string.Compare(key, StringTable.GetString129(), StringComparison.OrdinalIgnoreCase) == 0)
						metadata.Alias = value;
					else if (string.Compare(key, StringTable.GetString137(), StringComparison.OrdinalIgnoreCase) == 0)
						metadata.Group = value;
					else if (string.Compare(key, StringTable.GetString134(), StringComparison.OrdinalIgnoreCase) == 0)
						metadata.Description = value;
				}
			}
		}

		/// <summary>
		/// Initializes the geometry information for the cache.
		/// </summary>
		/// <param name="layerName">The name of the layer.</param>
		private async Task InitializeGeometryInfoAsync(string layerName = null)
		{
			string query = String.Format(StringTable.GetString146(), _dataSource.GetConnectionStringBuilder().SearchPath);
			if (layerName != null)
				query += String.Format(StringTable.GetString147(), EscapeLiteral(layerName));
			// Any failure in the query or the loop is swallowed, so geometry fields simply stay
			// unset; the key-field, id and property loaders have no such catch and fail the whole
			// LoadAllAsync or LoadLayerAsync.
			try
			{
				using var table = await _dataSource.ExecuteTableAsync(query, default(CancellationToken)).ConfigureAwait(false);
				foreach (DataRow row in table.Rows)
				{
					var name = DbConvert.ToString(row[0]);
					var geometryType = DbConvert.ToString(row[1]);
					var geometryColumnName = DbConvert.ToString(row[2]);
					// The type name from the database is matched case-insensitively against
					// CaltatraGeometryType; an unmatched name becomes Unknown, not an error.
					if (!Enum.TryParse(geometryType, true, out CaltatraGeometryType type))
						type = CaltatraGeometryType.Unknown;
					var metadata = _metadataCache.GetOrAdd(name, new CaltatraLayerMetadata());
					metadata.GeometryField = geometryColumnName;
					metadata.GeometryType = type;
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Initializes the coordinate system information for the cache.
		/// </summary>
		/// <param name="layerName">The name of the layer.</param>
		private async Task InitializeCoordinateSystemInfoAsync(string layerName = null)
		{
			string query = String.Format(StringTable.GetString141(), _dataSource.GetConnectionStringBuilder().SearchPath);
			if (layerName != null)
				query += String.Format(StringTable.GetString142(), EscapeLiteral(layerName));
			try
			{
				using var table = await _dataSource.ExecuteTableAsync(query, default(CancellationToken)).ConfigureAwait(false);
				var coordinateSystemInfos = CaltatraFactoryFinder.CoordinateSystemAuthorityFactory.GetAvailableCoordinateSystemInfo();
				foreach (DataRow row in table.Rows)
				{
					var name = DbConvert.ToString(row[0]);
					var spatialReferenceId = DbConvert.ToInt32(row[1]);
					var metadata = _metadataCache.GetOrAdd(name, new CaltatraLayerMetadata());
					// An id of 0 first gets a null coordinate system, but the checks below still
					// run and can overwrite it.
					if (spatialReferenceId == 0)
						metadata.CoordinateSystem = new CaltatraNullCoordinateSystem();
					// Ids known to the authority factory are built directly; any other id falls
					// back to a per-row database lookup of its WKT.
					if (coordinateSystemInfos.Any(i => i.AuthorityCode == spatialReferenceId))
					{
						metadata.CoordinateSystem = CaltatraFactoryFinder.CoordinateSystemAuthorityFactory.CreateCoordinateSystem(spatialReferenceId);
						continue;
					}
					var wktQuery = String.Format(StringTable.GetString143(), spatialReferenceId);
					// One extra round trip per layer whose id the factory does not know.
					var wkt = DbConvert.ToString(await _dataSource.ExecuteScalarAsync(wktQuery, default(CancellationToken)).ConfigureAwait(false));
					// A WKT that fails to parse leaves the coordinate system as it was, which may
					// be the null system set above or a value from an earlier load.
					try
					{
						metadata.CoordinateSystem = CaltatraFactoryFinder.CoordinateSystemFactory.CreateFromWkt(wkt);
					}
					catch
					{ }
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Initializes the Keys field information for the cache.
		/// </summary>
		/// <param name="layerName">Optional name of the specific layer to fetch info for. If null, fetches for all layers.</param>
		private async Task InitializeKeyFieldsInfoAsync(string layerName = null)
		{
			string query = String.Format(StringTable.GetString148(), _dataSource.GetConnectionStringBuilder().SearchPath);
			if (layerName != null)
				query += String.Format(StringTable.GetString149(), EscapeLiteral(layerName));
			using var table = await _dataSource.ExecuteTableAsync(query, default(CancellationToken)).ConfigureAwait(false);
			foreach (DataRow row in table.Rows)
			{
				var name = DbConvert.ToString(row[0]);
				// A database null becomes a null KeyField, clearing any key field set earlier,
				// rather than an empty string.
				var keyField = DbConvert.IsDbNull(row[1]) ? null : DbConvert.ToString(row[1]);
				var metadata = _metadataCache.GetOrAdd(name, new CaltatraLayerMetadata());
				metadata.KeyField = keyField;
			}
		}

		/// <summary>
		/// Initializes the global id, symbolizer and geometry property fields for the cache.
		/// </summary>
		/// <param name="layerName">Optional name of the specific layer to fetch info for. If null, fetches for all layers.</param>
		private async Task InitializeIdsInfoAsync(string layerName = null)
		{
			// Column names are lower-cased both for the query's IN-list and for matching below, so
			// the query text sees lower-case names.
			var targetColumnNames = new[] { StringTable.GetString69().ToLowerInvariant(), StringTable.GetString73().ToLowerInvariant(), StringTable.GetString74().ToLowerInvariant(), StringTable.GetString78().ToLowerInvariant(), StringTable.GetString79().ToLowerInvariant(), StringTable.GetString75().ToLowerInvariant(), StringTable.GetString76().ToLowerInvariant(), StringTable.GetString77().ToLowerInvariant() };
			var connectionStringBuilder = _dataSource.GetConnectionStringBuilder();
			// Quotes each lower-cased name with StringTable.GetString140 and joins them with
			// StringTable.GetString5 to form the column list passed to the query.
			var query = String.Format(StringTable.GetString151(), connectionStringBuilder.Database, connectionStringBuilder.SearchPath, string.Join(StringTable.GetString5(), targetColumnNames.Select(s => StringTable.GetString140() + s + StringTable.GetString140())));
			// Reuses the same layer filter suffix as the geometry query, so both queries must name
			// the table column the same way.
			if (layerName != null)
				query += String.Format(StringTable.GetString147(), EscapeLiteral(layerName));
			using var table = await _dataSource.ExecuteTableAsync(query, default(CancellationToken)).ConfigureAwait(false);

			foreach (DataRow row in table.Rows)
			{
				var tableName = DbConvert.ToString(row[0]);
				var columnName = DbConvert.ToString(row[1]);
				var dataType = DbConvert.ToString(row[2]);

				// Get or create metadata entry for the layer
				var metadata = _metadataCache.GetOrAdd(tableName, new CaltatraLayerMetadata());

				// Each special column is taken only when its reported data type matches, so a
				// same-named column of another type leaves the field unset rather than cleared.
				if (string.Compare(columnName, StringTable.GetString69().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (string.Compare(dataType, StringTable.GetString152(), StringComparison.OrdinalIgnoreCase) == 0)
						metadata.GlobalIdField = columnName;
				}
				else if (string.Compare(columnName, StringTable.GetString73().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase) == 0)
				{
					// The symbolizer columns accept either of two data types; the length, area and
					// coordinate columns accept only one.
					if (string.Compare(dataType, StringTable.GetString153(), StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(dataType, StringTable.GetString154(), StringComparison.OrdinalIgnoreCase) == 0)
						metadata.SymbolizerField = columnName;
				}
				else if (string.Compare(columnName, StringTable.GetString74().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (string.Compare(dataType, StringTable.GetString153(), StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(dataType, StringTable.GetString154(), StringComparison.OrdinalIgnoreCase) == 0)
						metadata.LabelSymbolizerField = columnName;
				}
				else if (string.Compare(columnName, StringTable.GetString78().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (string.Compare(dataType, StringTable.GetString155(), StringComparison.OrdinalIgnoreCase) == 0)
						metadata.GeometryLengthField = columnName;
				}
				else if (string.Compare(columnName, StringTable.GetString79().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (string.Compare(dataType, StringTable.GetString155(), StringComparison.OrdinalIgnoreCase) == 0)
						metadata.GeometryAreaField = columnName;
				}
				else if (string.Compare(columnName, StringTable.GetString75().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (string.Compare(dataType, StringTable.GetString155(), StringComparison.OrdinalIgnoreCase) == 0)
						metadata.GeometryXField = columnName;
				}
				else if (string.Compare(columnName, StringTable.GetString76().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (string.Compare(dataType, StringTable.GetString155(), StringComparison.OrdinalIgnoreCase) == 0)
						metadata.GeometryYField = columnName;
				}
				else if (string.Compare(columnName, StringTable.GetString77().ToLowerInvariant(), StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(dataType, StringTable.GetString155(), StringComparison.OrdinalIgnoreCase) == 0)
				{
					metadata.GeometryZField = columnName;
				}
			}
		}
	}
}
