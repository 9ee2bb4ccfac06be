// A plain stand-in for the host framework TelveLia.Core, which no registry serves. It holds only
// what the driver uses; the host's own services are not rebuilt here.
using System.Data;
using TelveLia.Core.Caching;
using TelveLia.Core.Geometry;

namespace TelveLia.Core.Data
{
    public interface ICaltatraEdit : IDisposable, IAsyncDisposable
    {
        Task InsertAsync(ICaltatraFeature feature, CancellationToken cancellationToken = default);
        Task UpdateAsync(ICaltatraFeature feature, CancellationToken cancellationToken = default);
        Task DeleteAsync(int featureId, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// An edit of one layer. The stand-in calculates no fields and applies no geometry rules: a
    /// feature and its geometry go on as they are.
    /// </summary>
    public abstract class CaltatraAbstractEdit : ICaltatraEdit
    {
        protected readonly CaltatraAbstractDbLayer _targetLayer;

        protected CaltatraAbstractEdit(CaltatraAbstractDbLayer targetLayer)
        {
            _targetLayer = targetLayer;
        }

        public abstract Task InsertAsync(ICaltatraFeature feature, CancellationToken cancellationToken = default);
        public abstract Task UpdateAsync(ICaltatraFeature feature, CancellationToken cancellationToken = default);
        public abstract Task DeleteAsync(int featureId, CancellationToken cancellationToken = default);
        public abstract void Dispose();
        public abstract ValueTask DisposeAsync();

        protected bool IsFieldSet(ICaltatraFeature feature, string fieldName) => feature[fieldName] is not null and not DBNull;

        protected ICaltatraFeature CreateCalculatedFeature(ICaltatraFeature feature, TransactionType transactionType) => feature;

        protected void GeometryTypeRule(ICaltatraGeometry geometry)
        {
        }

        protected void PolygonChangeOrientation(ICaltatraGeometry geometry)
        {
        }

        protected ICaltatraGeometry MultiGeometryConvert(ICaltatraGeometry geometry) => geometry;
    }

    /// <summary>
    /// Builds a layer's query on a command. The stand-in builds none.
    /// </summary>
    public abstract class CaltatraAbstractCommandBuilder : IDisposable
    {
        protected readonly CaltatraAbstractDbLayer _layer;
        protected readonly IDbCommand _command;
        protected readonly ICaltatraQueryFilter _queryFilter;

        protected CaltatraAbstractCommandBuilder(CaltatraAbstractDbLayer layer, IDbCommand command, ICaltatraQueryFilter queryFilter)
        {
            _layer = layer;
            _command = command;
            _queryFilter = queryFilter;
        }

        public void Prepare() => throw new NotSupportedException();

        protected abstract void CreateGeometryParamameter(ICaltatraGeometry geometry, CaltatraSpatialRelation relation, List<string> whereClause);
        protected abstract void CreateEnvelopeParameter(ICaltatraEnvelope envelope, List<string> whereClause);
        protected abstract string CreateOrderByClauses(IEnumerable<ICaltatraOrderByClause> orderByClauses);
        protected abstract string CreateOffsetClause(int offset);
        protected abstract string CreateLimitClause(int limit);
        protected abstract string CreateSimplifyGeometyField(string field, double tolerance);

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}

namespace TelveLia.Core.Caching
{
    public enum TransactionType
    {
        Insert,
        Update,
        Delete,
    }
}
