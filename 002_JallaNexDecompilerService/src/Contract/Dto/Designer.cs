/*
 * Request and response shapes for the layout of a form designer. The layout is a flat array of
 * controls, each tied to its container through ParentId. Each control is placed by one of Bounds,
 * Anchor or Segment, and has a look of recovered properties. Pictures travel as raw BGRA pixels
 * with their size. A separate properties request answers with only an error, a message and
 * diagnostics.
 */
using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class GetDesignerLayoutRequest
	{
		public string DocumentId { get; set; } = "";
		public string NodeId { get; set; } = "";
		public int CodePage { get; set; }	// Windows code page, or 0 = machine default
	}

	public sealed class DesignerColorDto
	{
		/// <summary>
		/// One type covers two colour forms, a system colour picked by SystemIndex or explicit red,
		/// green and blue components, told apart by IsSystemColor.
		/// </summary>
		public bool IsSystemColor { get; set; }
		public int SystemIndex { get; set; }
		public int Red { get; set; }
		public int Green { get; set; }
		public int Blue { get; set; }
	}

	public sealed class DesignerFontDto
	{
		public string Name { get; set; } = "";
		/// <summary>
		/// SizePoints is a decimal, so a fractional size such as 8.25 keeps its exact value instead
		/// of a binary approximation.
		/// </summary>
		public decimal SizePoints { get; set; }
		public bool Bold { get; set; }
		public bool Italic { get; set; }
		public bool Underline { get; set; }
		public bool Strikethrough { get; set; }
	}

	public sealed class DesignerImageDto
	{
		public string PropertyName { get; set; } = "";
		public bool Decoded { get; set; }
		/// <summary>
		/// Width and Height give the size of Bgra: a 32 by 16 picture needs 32 × 16 × 4 = 2048
		/// bytes.
		/// </summary>
		public int Width { get; set; }
		public int Height { get; set; }
		public byte[]? Bgra { get; set; }	// Width x Height x 4 bytes
	}

	// Recovered property values; null means the property was not read.
	public sealed class DesignerLookDto
	{
		public string? Caption { get; set; }
		public string? Text { get; set; }
		public DesignerFontDto? Font { get; set; }
		public DesignerColorDto? BackColor { get; set; }
		public DesignerColorDto? ForeColor { get; set; }
		public DesignerColorDto? BorderColor { get; set; }
		public int? BorderStyle { get; set; }
		public int? BorderWidth { get; set; }
		public int? BackStyle { get; set; }
		public int? Appearance { get; set; }
		public int? Alignment { get; set; }
		public int? Value { get; set; }
		public int? ClientInsetTwips { get; set; }
		public bool? Enabled { get; set; }
		public bool? Visible { get; set; }
		public bool? ControlBox { get; set; }
		public bool? MinButton { get; set; }
		public bool? MaxButton { get; set; }
		public bool? MultiLine { get; set; }
		public bool? AutoSize { get; set; }
		public bool? Stretch { get; set; }
		public DesignerImageDto[]? Images { get; set; }
	}

	public sealed class DesignerRectDto
	{
		public int Left { get; set; }
		public int Top { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
	}

	public sealed class DesignerPointDto
	{
		public int Left { get; set; }
		public int Top { get; set; }
	}

	public sealed class DesignerLineDto
	{
		public int X1 { get; set; }
		public int Y1 { get; set; }
		public int X2 { get; set; }
		public int Y2 { get; set; }
	}

	public sealed class DesignerControlDto
	{
		/// <summary>
		/// Id is the value a child control stores in its ParentId, so ids must be unique within one
		/// layout.
		/// </summary>
		public int Id { get; set; }
		/// <summary>
		/// -1 for the surface, which has no parent; 0 is a valid control id.
		/// </summary>
		public int ParentId { get; set; } = -1;
		public int Depth { get; set; }
		public string Name { get; set; } = "";
		public bool HasIndex { get; set; }
		public int Index { get; set; }	// control-array index, meaningful when HasIndex
		public string ClassName { get; set; } = "";
		/// <summary>
		/// Defaults to "visual", the nature of most controls.
		/// </summary>
		public string Nature { get; set; } = "visual";	// DesignerControlNatures
		/// <summary>
		/// GeometryRead and GeometryNote travel together: when GeometryRead is false, GeometryNote
		/// is the place for the reason.
		/// </summary>
		public bool GeometryRead { get; set; }
		public string GeometryNote { get; set; } = "";
		/// <summary>
		/// Bounds, Anchor and Segment are all nullable, so each control carries only the placement
		/// that suits it; per the trailing notes, Anchor is for non-visual controls and Segment for
		/// line controls.
		/// </summary>
		public DesignerRectDto? Bounds { get; set; }
		public DesignerPointDto? Anchor { get; set; }	// non-visual controls
		public DesignerLineDto? Segment { get; set; }	// line controls
		public DesignerLookDto? Look { get; set; }
	}

	public sealed class DesignerLayoutDto
	{
		/// <summary>
		/// Controls is flat, so a client rebuilds the tree from ParentId, starting at the entry
		/// whose ParentId is -1.
		/// </summary>
		public DesignerControlDto[] Controls { get; set; } = Array.Empty<DesignerControlDto>();
	}

	public sealed class GetDesignerLayoutResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		/// <summary>
		/// Layout is nullable while Diagnostics defaults to an empty array, so a reply with no
		/// layout can still carry diagnostics.
		/// </summary>
		public DesignerLayoutDto? Layout { get; set; }
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}

	public sealed class GetDesignerPropertiesRequest
	{
		public string DocumentId { get; set; } = "";
		public string NodeId { get; set; } = "";
	}

	public sealed class GetDesignerPropertiesResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}
}
