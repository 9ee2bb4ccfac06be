// A plain stand-in for the host framework TelveLia.Core, which no registry serves. It holds only
// what the driver uses; the host's own services are not rebuilt here.
using System.Data.Common;
using System.Runtime.CompilerServices;
using TelveLia.Core.CoordinateSystem;
using TelveLia.Core.Data.Media;
using TelveLia.Core.Geometry;
using TelveLia.Core.Mapping;

namespace TelveLia.Core.Data
{
    public interface ICaltatraLayer
    {
        string Name { get; }
        string KeyField { get; }
        string GeometryField { get; }
        CaltatraGeometryType GeometryType { get; }
        ICaltatraCoordinateSystem CoordinateSystem { get; }
        Guid ClassId { get; }
        string Alias { get; }
        string Group { get; }
        string Description { get; }
        string GlobalIdField { get; }
        string SymbolizerField { get; }
        string LabelSymbolizerField { get; }
        string GeometryLengthField { get; }
        string GeometryAreaField { get; }
        string GeometryXField { get; }
        string GeometryYField { get; }
        string GeometryZField { get; }
    }

    /// <summary>
    /// A layer over a table (no query) or over a query. The stand-in keeps the schema in memory
    /// and reads no features, media or extents of its own.
    /// </summary>
    public abstract class CaltatraAbstractDbLayer : ICaltatraLayer, ICaltatraMediaManager
    {
        protected string _name;
        protected string _query;
        protected CaltatraAbstractDbDataSource _dataSource;
        protected bool? _autoIncrement;
        protected ICaltatraRenderer _renderer;
        protected string _keyField;
        protected string _geometryField;
        protected CaltatraGeometryType _geometryType;
        protected ICaltatraCoordinateSystem _coordinateSystem;
        protected Guid _classID;
        protected string _alias;
        protected string _group;
        protected string _description;
        protected string _globalIdField;
        protected string _symbolizerField;
        protected string _labelSymbolizerField;
        protected string _geometryLengthField;
        protected string _geometryAreaField;
        protected string _geometryXField;
        protected string _geometryYField;
        protected string _geometryZField;

        protected CaltatraAbstractDbLayer(string name, string query, CaltatraAbstractDbDataSource dataSource)
        {
            _name = name;
            _query = query;
            _dataSource = dataSource;
        }

        public string Name => _name;
        public string KeyField => _keyField;
        public string GeometryField => _geometryField;
        public CaltatraGeometryType GeometryType => _geometryType;
        public ICaltatraCoordinateSystem CoordinateSystem => _coordinateSystem;
        public Guid ClassId => _classID;
        public string Alias => _alias;
        public string Group => _group;
        public string Description => _description;
        public string GlobalIdField => _globalIdField;
        public string SymbolizerField => _symbolizerField;
        public string LabelSymbolizerField => _labelSymbolizerField;
        public string GeometryLengthField => _geometryLengthField;
        public string GeometryAreaField => _geometryAreaField;
        public string GeometryXField => _geometryXField;
        public string GeometryYField => _geometryYField;
        public string GeometryZField => _geometryZField;

        public CaltatraAbstractDbDataSource DataSource => _dataSource;
        public CaltatraSchema Schema { get; } = new();
        public List<string> Filters { get; } = [];
        public ICollection<int> SelectionSet { get; } = new HashSet<int>();

        public abstract bool AutoIncrement { get; }
        public abstract ICaltatraRenderer Renderer { get; }

        /// <summary>
        /// A layer over a table rather than over a query.
        /// </summary>
        public bool IsFlat() => string.IsNullOrEmpty(_query);

        /// <summary>
        /// The stand-in reads no schema, so there is nothing to reload.
        /// </summary>
        protected void InvalidateSchema()
        {
        }

        public virtual Task CreateFieldAsync(ICaltatraFieldDefinition fieldDefn, CancellationToken cancellationToken = default)
        {
            Schema.Fields.Add(fieldDefn);
            return Task.CompletedTask;
        }

        public virtual Task AlterFieldAsync(int i, ICaltatraFieldDefinition fieldDefn, CancellationToken cancellationToken = default)
        {
            Schema.Fields[i] = fieldDefn;
            return Task.CompletedTask;
        }

        public virtual Task<ICaltatraEnvelope> QueryEnvelopeAsync(ICaltatraQueryFilter queryFilter = null, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public abstract Task<ICaltatraFeatureReader> ExecuteFeatureReaderAsync(DbCommand command, CancellationToken cancellationToken = default);
        public abstract Task<ICaltatraFeatureReader> SearchAsync(ICaltatraQueryFilter queryFilter = null, CancellationToken cancellationToken = default);
        public abstract Task<ICaltatraEdit> CreateEditAsync(CancellationToken cancellationToken = default);
        public abstract bool TestCapability(string capabilityName);
        public abstract IAsyncEnumerable<ICaltatraIndex> GetIndexesAsync(CancellationToken cancellationToken = default);
        public abstract Task AddIndexAsync(ICaltatraIndex index, CancellationToken cancellationToken = default);

        public async IAsyncEnumerable<ICaltatraIndex> FindIndexByFieldNameAsync(string fieldName, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (ICaltatraIndex index in GetIndexesAsync(cancellationToken).ConfigureAwait(false))
            {
                if (index.Fields.Any(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase)))
                {
                    yield return index;
                }
            }
        }

        public virtual Task DeleteIndexAsync(string indexName, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public virtual Task<ICaltatraFeature> FindFeatureAsync(int featureId, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public virtual Task DeleteMediaByFeatureIdAsync(int featureId, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        // The stand-in has no feature event handlers to call.
        public void OnFeatureInserting(object sender, CaltatraFeatureCancelEventArgs e) { }
        public void OnFeatureInserted(object sender, CaltatraFeatureEventArgs e) { }
        public void OnFeatureUpdating(object sender, CaltatraFeatureCancelEventArgs e) { }
        public void OnFeatureUpdated(object sender, CaltatraFeatureEventArgs e) { }
        public void OnFeatureDeleting(object sender, CaltatraFeatureCancelEventArgs e) { }
        public void OnFeatureDeleted(object sender, CaltatraFeatureEventArgs e) { }
    }

    public interface ICaltatraFeature
    {
        ICaltatraLayer Layer { get; }
        int FeatureId { get; set; }
        int FieldCount { get; }
        CaltatraSchema Schema { get; }
        object this[string fieldName] { get; }
        bool IsFieldChanged(string fieldName);
        void UnchangeField(int index);
    }

    public class CaltatraFeatureEventArgs : EventArgs
    {
        public CaltatraFeatureEventArgs(ICaltatraFeature feature)
        {
            Feature = feature;
        }

        public ICaltatraFeature Feature { get; }
    }

    public class CaltatraFeatureCancelEventArgs : CaltatraFeatureEventArgs
    {
        public CaltatraFeatureCancelEventArgs(ICaltatraFeature feature) : base(feature)
        {
        }

        public bool Cancel { get; set; }
    }

    public interface ICaltatraFeatureReader
    {
    }

    /// <summary>
    /// Holds what a feature reader reads from; the stand-in reads no features.
    /// </summary>
    public abstract class CaltatraAbstractDbDataReader : ICaltatraFeatureReader
    {
        protected readonly CaltatraConnection _connection;
        protected readonly CaltatraAbstractDbLayer _layer;
        protected readonly DbDataReader _reader;
        protected readonly DbCommand _command;

        protected CaltatraAbstractDbDataReader(CaltatraConnection connection, CaltatraAbstractDbLayer layer, DbDataReader reader, DbCommand command)
        {
            _connection = connection;
            _layer = layer;
            _reader = reader;
            _command = command;
        }
    }
}
