using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class GetResourcesRequest
	{
		public string DocumentId { get; set; } = "";
		public string ResourceId { get; set; } = "";	// empty = the inventory only
	}

	public sealed class ResourceItemDto
	{
		public string Id { get; set; } = "";
		public string TypeName { get; set; } = "";
		/// <summary>
		/// NameId is -1 when the resource has a string Name; 0 is a valid numeric name.
		/// </summary>
		public int NameId { get; set; } = -1;
		public string Name { get; set; } = "";
		public int LanguageId { get; set; }	// 0 = neutral
		public int Bytes { get; set; }
		public long FileOffset { get; set; }
		public string RenderKind { get; set; } = "";	// ResourceRenderKinds
		public string Note { get; set; } = "";
	}

	public sealed class ResourceImageDto
	{
		public bool Decoded { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public byte[]? Bgra { get; set; }	// Width x Height x 4 bytes
	}

	public sealed class ResourceContentDto
	{
		public string Id { get; set; } = "";
		public string RenderKind { get; set; } = "";	// ResourceRenderKinds
		public string Note { get; set; } = "";
		public long TotalBytes { get; set; }
		public byte[] Bytes { get; set; } = Array.Empty<byte>();
		public string[] TextLines { get; set; } = Array.Empty<string>();
		public ResourceImageDto? Image { get; set; }
	}

	public sealed class ResourceCoverageDto
	{
		public int Total { get; set; }
		public int Images { get; set; }
		public int Texts { get; set; }
		public int Raw { get; set; }
		public int Unreadable { get; set; }
		public long TotalBytes { get; set; }
	}

	public sealed class GetResourcesResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public ResourceItemDto[] Items { get; set; } = Array.Empty<ResourceItemDto>();
		public ResourceCoverageDto? Coverage { get; set; }
		/// <summary>
		/// Null unless one resource was asked for by ResourceId.
		/// </summary>
		public ResourceContentDto? Content { get; set; }
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}

	public sealed class ExtractResourceRequest
	{
		public string DocumentId { get; set; } = "";
		public string ResourceId { get; set; } = "";
	}

	// The client saves Bytes under a path it chooses, suggesting FileName.
	public sealed class ExtractResourceResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public string FileName { get; set; } = "";
		public byte[] Bytes { get; set; } = Array.Empty<byte>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}

	public sealed class ExtractAllResourcesRequest
	{
		public string DocumentId { get; set; } = "";
	}

	// The client writes Files into a folder it chooses, as for an exported project.
	public sealed class ExtractAllResourcesResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public ExportedFileDto[] Files { get; set; } = Array.Empty<ExportedFileDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}
}
