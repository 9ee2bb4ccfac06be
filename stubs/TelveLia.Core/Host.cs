// A plain stand-in for the host framework TelveLia.Core, which no registry serves. It holds only
// what the driver uses; the host's own services are not rebuilt here.
using TelveLia.Core.Data;

namespace TelveLia.Core.Data.Media
{
    public interface ICaltatraMediaManager
    {
        Task DeleteMediaByFeatureIdAsync(int featureId, CancellationToken cancellationToken = default);
    }
}

namespace TelveLia.Core.Data.Metadata
{
    public interface ICaltatraLayerDecarator
    {
    }
}

namespace TelveLia.Core.Data.Workspace
{
    public interface ICaltatraRepairable
    {
    }
}

namespace TelveLia.Core.Mapping
{
    public interface ICaltatraRenderer
    {
    }

    /// <summary>
    /// Reads a stored layer style. The host's style format is not rebuilt here.
    /// </summary>
    public class CaltatraLayerStyleReader
    {
        public CaltatraLayerStyleReader(ICaltatraLayer layer)
        {
        }

        public void Read(Stream stream) => throw new NotSupportedException();
    }
}

namespace TelveLia.Core.Mapping.Drawing
{
    /// <summary>
    /// The default renderer of a layer; the stand-in draws nothing.
    /// </summary>
    public class CaltatraVectorRenderer : Mapping.ICaltatraRenderer
    {
        public CaltatraVectorRenderer(ICaltatraLayer layer)
        {
        }
    }
}

namespace TelveLia.Core.Style
{
    public interface ICaltatraSymbolizer
    {
        object ToSld();
    }
}
