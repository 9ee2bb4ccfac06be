/*
 * Holds one layer's description as plain settable properties: its name, key and geometry fields,
 * geometry type, coordinate system, class id, alias, group and description, and the names of the
 * fields for global ids, symbolizers, and geometry length, area and X, Y, Z. Nothing is checked or
 * derived, so unset strings stay null and ClassId stays Guid.Empty.
 */
using System;
using TelveLia.Core.CoordinateSystem;
using TelveLia.Core.Geometry;

namespace LayerMetadata
{
	/// <summary>
	/// The metadata of one layer, as held by the <see cref="LayerMetadataCache"/>.
	/// </summary>
	internal class CaltatraLayerMetadata
	{
		public string Name { get; set; }
		public string KeyField { get; set; }
		public string GeometryField { get; set; }
		public CaltatraGeometryType GeometryType { get; set; }
		public ICaltatraCoordinateSystem CoordinateSystem { get; set; }
		public Guid ClassId { get; set; }
		public string Alias { get; set; }
		public string Group { get; set; }
		public string Description { get; set; }
		public string GlobalIdField { get; set; }
		public string SymbolizerField { get; set; }
		public string LabelSymbolizerField { get; set; }
		public string GeometryLengthField { get; set; }
		public string GeometryAreaField { get; set; }
		public string GeometryXField { get; set; }
		public string GeometryYField { get; set; }
		public string GeometryZField { get; set; }
	}
}
