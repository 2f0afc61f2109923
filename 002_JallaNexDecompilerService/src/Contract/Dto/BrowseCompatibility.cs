/*
 * Defines the messages for two browse calls. One lists libraries, with their classes and the
 * members of each class; the other lists API catalogs, with their entries and parameters. Each
 * response carries an Error code, a Message, its payload and diagnostics. Every string starts
 * empty and every array starts as Array.Empty, so a field left unset still serializes as an empty
 * value rather than null. Each declaration is sent twice: as plain text and as a CodeSegmentDto
 * array for highlighted display.
 */
using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class BrowseLibrariesRequest
	{
		public string DocumentId { get; set; } = "";
		public string LibraryId { get; set; } = "";
	}

	public sealed class BrowsableLibraryDto
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public string Kind { get; set; } = "";	// LibraryKinds
		public string Description { get; set; } = "";
		public string Location { get; set; } = "";
		public bool Available { get; set; }
		public bool ClassesLoaded { get; set; }
		/// <summary>
		/// Starts as an empty array, never null, so a client can enumerate it whether or not
		/// ClassesLoaded is set.
		/// </summary>
		public BrowsableClassDto[] Classes { get; set; } = Array.Empty<BrowsableClassDto>();
	}

	public sealed class BrowsableClassDto
	{
		public string Name { get; set; } = "";
		public string Kind { get; set; } = "";
		public string Declaration { get; set; } = "";
		public CodeSegmentDto[] DeclarationSegments { get; set; } = Array.Empty<CodeSegmentDto>();
		public string Iid { get; set; } = "";
		public string NodeId { get; set; } = "";
		public BrowsableMemberDto[] Members { get; set; } = Array.Empty<BrowsableMemberDto>();
		public bool HasCode { get; set; }
	}

	public sealed class BrowsableMemberDto
	{
		public string Name { get; set; } = "";
		public string Kind { get; set; } = "";
		public string Declaration { get; set; } = "";
		public CodeSegmentDto[] DeclarationSegments { get; set; } = Array.Empty<CodeSegmentDto>();
		public int Key { get; set; } = -1;		// -1 = n/a
		/// <summary>
		/// Starts at -1, as Key does, so a zero offset can be told apart from one that was never
		/// set.
		/// </summary>
		public int VTableOffset { get; set; } = -1;
		public string VTableOwner { get; set; } = "";
		public string NodeId { get; set; } = "";
		public bool HasCode { get; set; }
	}

	public sealed class BrowseLibrariesResponse
	{
		public string Error { get; set; } = "";
		public string Message { get; set; } = "";
		public BrowsableLibraryDto[] Libraries { get; set; } = Array.Empty<BrowsableLibraryDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}

	public sealed class BrowseApiRequest
	{
		public string CatalogId { get; set; } = "";
	}

	public sealed class ApiEntryDto
	{
		public string Name { get; set; } = "";
		public string Group { get; set; } = "";
		public string Declaration { get; set; } = "";
		public CodeSegmentDto[] DeclarationSegments { get; set; } = Array.Empty<CodeSegmentDto>();
		/// <summary>
		/// Each parameter, like the entry itself, holds its declaration both as text and as
		/// segments.
		/// </summary>
		public ApiParamDto[] Params { get; set; } = Array.Empty<ApiParamDto>();
		public string ReturnType { get; set; } = "";	// empty for subs
		public string Notes { get; set; } = "";
	}

	public sealed class ApiParamDto
	{
		public string Declaration { get; set; } = "";
		public CodeSegmentDto[] DeclarationSegments { get; set; } = Array.Empty<CodeSegmentDto>();
	}

	public sealed class ApiCatalogDto
	{
		public string Id { get; set; } = "";
		public string Name { get; set; } = "";
		public string Description { get; set; } = "";
		public string Source { get; set; } = "";
		public bool Available { get; set; }
		public string Unavailable { get; set; } = "";	// why the catalog is not available
		public ApiEntryDto[] Entries { get; set; } = Array.Empty<ApiEntryDto>();
	}

	public sealed class BrowseApiResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public ApiCatalogDto[] Catalogs { get; set; } = Array.Empty<ApiCatalogDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}
}
