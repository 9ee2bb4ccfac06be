/*
 * Turns a layer's query filter into PostgreSQL command text for the shared command builder base.
 * Spatial and envelope filters become geometry parameters on the command plus where-clause
 * fragments. Ordering, offset, limit and geometry simplification become SQL fragments built from
 * the string table. Each spatial method adds its parameter to the command and its fragment to the
 * caller's list in the same call, so every fragment names a parameter that already exists.
 * Parameter prefixes come from the data source driver, which the constructor caches.
 */
using TelveLia.Core;
using TelveLia.Core.Geometry;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using TelveLia.Core.Data;
using TelveLia.Core.Utility;
using LayerMetadata;
using Queries;

namespace TelveLia.Driver.Pg
{
    public class CaltatraPgCommandBuilder : CaltatraAbstractCommandBuilder
    {
        private readonly CaltatraPgDriver driver;

        public CaltatraPgCommandBuilder(
            CaltatraAbstractDbLayer layer,
            IDbCommand command,
            ICaltatraQueryFilter queryFilter)
            : base(layer, command, queryFilter)
        {
            // The cast throws if the layer's data source driver is not a CaltatraPgDriver, so this
            // builder only works with PostgreSQL layers.
            driver = (CaltatraPgDriver)_layer.DataSource.Driver;
        }

        #region implementation
        protected override void CreateGeometryParamameter(
            ICaltatraGeometry geometry,
            CaltatraSpatialRelation relation,
            List<string> whereClause)
        {
            // With no geometry there is no spatial filter, and neither the command nor the where
            // list changes.
            if (geometry == null)
                return;
            // A missing coordinate system or an authority code of 0 raises an error instead of
            // quietly skipping the filter.
            if (_layer.CoordinateSystem == null || _layer.CoordinateSystem.AuthorityCode == 0)
                throw new Exception(Messages.GetResourceText04());
            if (DbConvert.ToInt32(_layer.CoordinateSystem.AuthorityCode) == 0)
                return;
            string relationStr = CaltatraPgConverter.ToSTMask(relation);
            // Relations that ToSTMask does not map give null, and the filter is then dropped
            // without an error.
            if (string.IsNullOrEmpty(relationStr))
                return;
            // The parameter name is the geometry field plus a random number from
            // CaltatraRandom.RandomNumber(1, 100), e.g. "geom57"; the envelope filter draws from
            // 101 to 200, so a geometry and an envelope filter on one command get different names.
            NpgsqlParameter geomParam = new NpgsqlParameter()
            {
                ParameterName = $"{_layer.GeometryField}{CaltatraRandom.RandomNumber(1, 100)}",
                NpgsqlDbType = NpgsqlDbType.Geometry,
                Value = geometry
            };
            _command.Parameters.Add(geomParam);
            // The format arguments are, in order: the relation name, the driver's parameter
            // prefix, the parameter name and the geometry column.
            string key = string.Format(
                StringTable.GetString0(),
              relationStr,
              driver.GetParamaterPrefix(),
              geomParam.ParameterName,
              _layer.GeometryField);
            whereClause.Add(key);
        }

        protected override void CreateEnvelopeParameter(
          ICaltatraEnvelope envelope,
          List<string> whereClause)
        {
            if (envelope == null)
                return;
            if (_layer.CoordinateSystem == null || _layer.CoordinateSystem.AuthorityCode == 0)
                throw new Exception(Messages.GetResourceText04());
            if (DbConvert.ToInt32(_layer.CoordinateSystem.AuthorityCode) == 0)
                return;
            // The envelope is turned into a polygon in the layer's coordinate system so it can be
            // bound as a geometry value; a null polygon drops the filter.
            ICaltatraPolygon polygon = CaltatraFactoryFinder.GeometryFactory.CreatePolygon(envelope, _layer.CoordinateSystem);
            if (polygon == null)
                return;
            NpgsqlParameter geomParam = new NpgsqlParameter()
            {
                ParameterName = $"{_layer.GeometryField}{CaltatraRandom.RandomNumber(101, 200)}",
                NpgsqlDbType = NpgsqlDbType.Geometry,
                Value = polygon
            };
            _command.Parameters.Add(geomParam);
            // This fragment takes the geometry column, the prefix and the parameter name, and no
            // relation name.
            string key = string.Format(
            StringTable.GetString1(),
            _layer.GeometryField,
            driver.GetParamaterPrefix(),
            geomParam.ParameterName);
            whereClause.Add(key);
        }

        /// <summary>
        /// Builds one fragment per clause in input order and joins them with the string-table
        /// separator; an empty sequence gives an empty string.
        /// </summary>
        protected override string CreateOrderByClauses(IEnumerable<ICaltatraOrderByClause> orderByClauses)
        {
            List<string> orderStr = new List<string>();
            foreach (var item in orderByClauses)
            {
                string expr = item.Expression;
                if (!item.Ascending)
                {
                    expr += StringTable.GetString2();
                }
                // A null NullsFirst adds no nulls ordering, so the database default applies.
                if (item.NullsFirst.HasValue)
                {
                    expr += item.NullsFirst.Value
                        ? StringTable.GetString4()
                        : StringTable.GetString3();
                }
                orderStr.Add(expr);
            }
            return string.Join(StringTable.GetString5(), orderStr);
        }
        protected override string CreateOffsetClause(int offset)
        {
            // The offset is appended unchanged after the string-table prefix.
            return
                $"{StringTable.GetString6()}{offset}";
        }

        protected override string CreateLimitClause(int limit)
        {
            return
                $"{StringTable.GetString7()}{limit}";
        }
        protected override string CreateSimplifyGeometyField(string field, double tolerance)
        {
            // Both tolerances use the invariant culture, so the decimal separator is a dot under
            // any locale; for example, a tolerance of 2 gives 1.6 and 1.4 after the field.
            return string.Format(StringTable.GetString8(),
                field,
                (tolerance * 0.8).ToString(System.Globalization.CultureInfo.InvariantCulture),
                (tolerance * 0.7).ToString(System.Globalization.CultureInfo.InvariantCulture)
                );
        }
        #endregion
    }
}
