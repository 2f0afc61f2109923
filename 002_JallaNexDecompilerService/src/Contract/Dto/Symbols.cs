/*
 * Shapes two symbol queries: finding the references to one symbol, and listing the symbols of a
 * document or of one owner node. Each result carries a coverage record of what the scan reached,
 * counting methods, call sites by kind, code bytes, and procedures that failed or could not be
 * located. Complete stays null when coverage cannot be proved. References and symbol entries point
 * back into the node tree through NodeId and OwnerNodeId.
 */
using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class GetReferencesRequest
	{
		public string DocumentId { get; set; } = "";

		public string SymbolId { get; set; } = "";
		public string NodeId { get; set; } = "";
	}

	public sealed class ReferenceCoverageDto
	{
		public string Method { get; set; } = "";
		public bool? Complete { get; set; }	// null when completeness is unknown
		public int ScannedMethods { get; set; }
		public int DirectCallSites { get; set; }
		public int AttributedCallSites { get; set; }
		public int RuntimeCallSites { get; set; }
		public int ApiCallSites { get; set; }
		public int UnattributedCallSites { get; set; }
		public int IndirectCallSites { get; set; }
		public int ImportCallSites { get; set; }
		public int ScannedCodeBytes { get; set; }
		public int CodeBytes { get; set; }	// total method-code bytes
		public int TargetCallSites { get; set; }
		public int CallersScanned { get; set; }
		public int Unidentified { get; set; }
		public string[] UnidentifiedSpellings { get; set; } = System.Array.Empty<string>();
	}

	public sealed class ReferenceDto
	{
		public string Kind { get; set; } = "";	// ReferenceKinds
		public string NodeId { get; set; } = "";
		public string NodeName { get; set; } = "";
		public string ObjectName { get; set; } = "";
		/// <summary>
		/// -1 when the reference has no text position; Address locates it then.
		/// </summary>
		public int Line { get; set; } = -1;
		public int Column { get; set; }
		public ulong Address { get; set; }
		public string Text { get; set; } = "";
	}

	public sealed class GetReferencesResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public string SymbolId { get; set; } = "";
		public string Kind { get; set; } = "";
		public string OwnerNodeId { get; set; } = "";
		/// <summary>
		/// Never null, not even on a refusal, because clients read it without a check.
		/// </summary>
		public ReferenceCoverageDto Coverage { get; set; } = new ReferenceCoverageDto();
		public ReferenceDto[] References { get; set; } = Array.Empty<ReferenceDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}

	public sealed class ListSymbolsRequest
	{
		public string DocumentId { get; set; } = "";

		// Optional owner scope — empty = whole project.
		public string NodeId { get; set; } = "";

		// Restrict to these kinds — empty = all.
		public string[] Kinds { get; set; } = Array.Empty<string>();
	}

	public sealed class SymbolListCoverageDto
	{
		public bool? Complete { get; set; }	// null: enumeration coverage unproven
		public int ProceduresScanned { get; set; }
		public int ProceduresFailed { get; set; }
		public int ProceduresUnlocated { get; set; }
		public int ObjectsScanned { get; set; }
		public string Scope { get; set; } = "";
		public string ScopeName { get; set; } = "";
	}

	public sealed class SymbolEntryDto
	{
		/// <summary>
		/// An id in the SymbolIds form, "s|" then the node id, kind and hex key.
		/// </summary>
		public string SymbolId { get; set; } = "";
		public string Kind { get; set; } = "";
		public string Name { get; set; } = "";
		public string DefaultName { get; set; } = "";		// the originally loaded name
		public string OwnerKind { get; set; } = "unknown";
		public string OwnerName { get; set; } = "";
		public string OwnerNodeId { get; set; } = "";
		public string OwnerNodeName { get; set; } = "";
		public string Location { get; set; } = "";
		public string Access { get; set; } = "unknown";	// Public/Private/Friend
		/// <summary>
		/// Nullable so a symbol with no address differs from one at address 0.
		/// </summary>
		public ulong? Address { get; set; }
		public bool CanRename { get; set; }
		/// <summary>
		/// Set when Name comes from a rename rather than being DefaultName.
		/// </summary>
		public bool UserRenamed { get; set; }
	}

	public sealed class ListSymbolsResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		/// <summary>
		/// Has no initializer, unlike the Coverage of GetReferencesResponse, so it is null until a
		/// handler sets it.
		/// </summary>
		public SymbolListCoverageDto Coverage { get; set; }
		public SymbolEntryDto[] Symbols { get; set; } = Array.Empty<SymbolEntryDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}
}
