namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class ExportProjectOptionsDto
	{
		public bool IncludeCode { get; set; } = true;
		/// <summary>
		/// Null leaves the service's render defaults in place for every exported module.
		/// </summary>
		public RenderOptionsDto? Render { get; set; }	// shared render settings for every module
	}

	public sealed class ExportProjectRequest
	{
		public string DocumentId { get; set; } = "";
		/// <summary>
		/// Declared without an initialiser, so it is null unless the client sends it.
		/// </summary>
		public ExportProjectOptionsDto Options { get; set; }
	}

	public sealed class ExportProjectResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public ExportedFileDto[] Files { get; set; } = System.Array.Empty<ExportedFileDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = System.Array.Empty<DiagnosticDto>();
	}

	public sealed class ExportedFileDto
	{
		public string RelativePath { get; set; } = "";	// '/'-separated
		public string[] Lines { get; set; } = System.Array.Empty<string>();
		public byte[]? Binary { get; set; }	// null for a text file, written from Lines
	}
}
