// A plain stand-in for the host framework TelveLia.Core, which no registry serves. It holds only
// what the driver uses; the host's own services are not rebuilt here.
namespace TelveLia.Core.Data
{
    /// <summary>
    /// Data type codes. Long, Integer and MultiPolygon are other names of the codes that a
    /// field's type reports.
    /// </summary>
    public enum CaltatraDataTypeCode
    {
        Boolean,
        Byte,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Float,
        Double,
        Decimal,
        String,
        Date,
        DateTime,
        Guid,
        TimeUUID,
        Binary,
        Geometry,
        Long = Int64,
        Integer = Int32,
        MultiPolygon = Geometry,
    }

    public abstract class CaltatraDataType
    {
        public abstract CaltatraDataTypeCode GetTypeCode();
    }

    public class CaltatraDataTypeImp : CaltatraDataType
    {
        private readonly CaltatraDataTypeCode _code;

        public CaltatraDataTypeImp(CaltatraDataTypeCode code)
        {
            _code = code;
        }

        public override CaltatraDataTypeCode GetTypeCode() => _code;
    }

    public interface ICaltatraFieldDefinition
    {
        string FieldName { get; set; }
        CaltatraDataType FieldType { get; }
        int Size { get; }
    }

    public class CaltatraFieldDefinition : ICaltatraFieldDefinition
    {
        public CaltatraFieldDefinition(string fieldName, CaltatraDataType fieldType, bool isRequired, bool isNullable)
        {
            FieldName = fieldName;
            FieldType = fieldType;
        }

        public string FieldName { get; set; }
        public CaltatraDataType FieldType { get; }
        public int Size { get; }
    }

    /// <summary>
    /// The fields of a layer or a feature.
    /// </summary>
    public class CaltatraSchema
    {
        public List<ICaltatraFieldDefinition> Fields { get; } = [];

        public ICaltatraFieldDefinition GetField(int index) => Fields[index];

        public ICaltatraFieldDefinition GetField(string fieldName)
            => Fields.FirstOrDefault(f => string.Equals(f.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
    }

    public interface ICaltatraIndex
    {
        string Name { get; }
        ICaltatraFieldDefinition[] Fields { get; }
        bool IsUnique { get; }
    }

    public class CaltatraIndex : ICaltatraIndex
    {
        public CaltatraIndex(string name, ICaltatraFieldDefinition field, bool isClustered, bool isUnique)
            : this(name, [field], isClustered, isUnique)
        {
        }

        public CaltatraIndex(string name, ICaltatraFieldDefinition[] fields, bool isClustered, bool isUnique)
        {
            Name = name;
            Fields = fields;
            IsUnique = isUnique;
        }

        public string Name { get; }
        public ICaltatraFieldDefinition[] Fields { get; }
        public bool IsUnique { get; }
    }

    public interface ICaltatraOrderByClause
    {
        string Expression { get; }
        bool Ascending { get; }
        bool? NullsFirst { get; }
    }

    public interface ICaltatraQueryFilter
    {
        List<string> Filters { get; }
        string Fields { get; set; }
    }

    public class CaltatraQueryFilter : ICaltatraQueryFilter, ICloneable
    {
        public List<string> Filters { get; private set; } = [];
        public string Fields { get; set; }

        public object Clone()
        {
            CaltatraQueryFilter clone = (CaltatraQueryFilter)MemberwiseClone();
            clone.Filters = [.. Filters];
            return clone;
        }
    }
}
