using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class FindLibrariesRequest
	{
		public string DocumentId { get; set; } = "";
	}

	public sealed class FoundLibraryDto
	{
		public string Name { get; set; } = "";
		/// <summary>
		/// Defaults to "not-probed", so a library the service says nothing about is not reported
		/// present or missing.
		/// </summary>
		public string Presence { get; set; } = "not-probed";	// LibraryPresences
		public string Path { get; set; } = "";	// where it was found, empty when missing
		public string Note { get; set; } = "";
	}

	public sealed class LibraryFinderCoverageDto
	{
		public int Total { get; set; }
		public int Present { get; set; }
		public int Missing { get; set; }
		public int NotProbed { get; set; }
		public string[] ProbedDirectories { get; set; } = Array.Empty<string>();
	}

	public sealed class FindLibrariesResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		/// <summary>
		/// Null on error.
		/// </summary>
		public LibraryFinderCoverageDto? Coverage { get; set; }
		public FoundLibraryDto[] Libraries { get; set; } = Array.Empty<FoundLibraryDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}
}
