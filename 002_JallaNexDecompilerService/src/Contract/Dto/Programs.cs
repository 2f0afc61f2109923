/*
 * Request and response shapes for finding programs in a folder. Each program found has a path, a
 * name and a kind, and Kind reads "unknown" when it is not set.
 */
using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class FindVbProgramsRequest
	{
		public string Folder { get; set; } = "";
	}

	public sealed class FoundProgramDto
	{
		public string Path { get; set; } = "";
		public string Name { get; set; } = "";
		public string Kind { get; set; } = "unknown";	// CodeKinds
	}

	public sealed class FindVbProgramsResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public FoundProgramDto[] Programs { get; set; } = Array.Empty<FoundProgramDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}
}
