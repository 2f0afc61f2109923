using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class ReadBytesRequest
	{
		public string DocumentId { get; set; } = "";
		public long Offset { get; set; }
		public int Length { get; set; }
	}

	public sealed class ReadBytesResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public long Offset { get; set; }		// file offset of Bytes[0]
		public long TotalSize { get; set; }
		public byte[] Bytes { get; set; } = Array.Empty<byte>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}

	public sealed class GetFormatMapRequest
	{
		public string DocumentId { get; set; } = "";
		public string NodeId { get; set; } = "";
		public long Offset { get; set; }
		public int Length { get; set; }	// 0 = the whole document
	}

	public sealed class FormatFieldDto
	{
		public string Name { get; set; } = "";
		public string Type { get; set; } = "";
		public long Offset { get; set; }
		public int Length { get; set; }
		public bool Decoded { get; set; }
		public string Value { get; set; } = "";
		/// <summary>
		/// Null unless the field points to another file offset.
		/// </summary>
		public long? TargetOffset { get; set; }
		public string TargetTitle { get; set; } = "";
	}

	public sealed class FormatRegionDto
	{
		public string Kind { get; set; } = "";	// FormatRegionKinds
		public string Title { get; set; } = "";
		public string Note { get; set; } = "";
		public long Offset { get; set; }
		public long Length { get; set; }
		public FormatFieldDto[] Fields { get; set; } = Array.Empty<FormatFieldDto>();
	}

	public sealed class FormatSectionDto
	{
		public string Name { get; set; } = "";
		public long Offset { get; set; }
		public long Length { get; set; }
		public ulong Va { get; set; }
	}

	public sealed class GetFormatMapResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public int TotalRegions { get; set; }
		public long CoveredBytes { get; set; }
		public string Note { get; set; } = "";
		public FormatSectionDto[] Sections { get; set; } = Array.Empty<FormatSectionDto>();
		public FormatRegionDto[] Regions { get; set; } = Array.Empty<FormatRegionDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}

	public sealed class RawBytesEditDto
	{
		public long FileOffset { get; set; }
		public byte[] Bytes { get; set; } = Array.Empty<byte>();
	}

	public sealed class PatchBinaryRequest
	{
		public string DocumentId { get; set; } = "";
		public RawBytesEditDto[] Edits { get; set; } = Array.Empty<RawBytesEditDto>();
		public string OutputPath { get; set; } = "";	// where the patched copy goes; empty = beside the input
	}

	// The service writes the patched copy, never the input, and answers where.
	public sealed class PatchBinaryResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public string Path { get; set; } = "";
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}
}
