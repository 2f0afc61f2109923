/*
 * Describes a text search over chosen SearchAreas, the hits it finds, and a coverage record of how
 * much was actually scanned. The response pairs Hits with Coverage, so a caller can tell an empty
 * result apart from a scan that failed in places or stopped at MaxResults.
 */
using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class SearchRequest
	{
		// SearchAreas values.
		public string[] Areas { get; set; } = Array.Empty<string>();

		public string DocumentId { get; set; } = "";
		public string Query { get; set; } = "";

		public bool MatchCase { get; set; }
		public int MaxResults { get; set; }
	}

	public sealed class SearchCoverageDto
	{
		public string[] Areas { get; set; } = Array.Empty<string>();
		public int ProceduresScanned { get; set; }
		public int ProceduresFailed { get; set; }
		public int ProceduresUnlocated { get; set; }
		public int DesignersScanned { get; set; }
		public int DesignersFailed { get; set; }
		public int LinesScanned { get; set; }
		public int Hits { get; set; }
		public bool LimitReached { get; set; }
		public int MaxResults { get; set; }
		public string ScopeName { get; set; } = "";
		public bool? Complete { get; set; }	// null: coverage unknown
	}

	public sealed class SearchHitDto
	{
		public string Area { get; set; } = "";		// SearchAreas
		public string NodeId { get; set; } = "";
		public string NodeName { get; set; } = "";
		public string ObjectName { get; set; } = "";
		public string ViewId { get; set; } = "";		// ViewIds
		/// <summary>
		/// -1 in Line means no line; 0 is the first line.
		/// </summary>
		public int Line { get; set; } = -1;
		/// <summary>
		/// Column and Length mark the match within the hit's line.
		/// </summary>
		public int Column { get; set; }
		public int Length { get; set; }
		public string Text { get; set; } = "";
	}

	public sealed class SearchResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		/// <summary>
		/// Unlike the arrays, Coverage has no initializer and stays null until a handler sets it.
		/// </summary>
		public SearchCoverageDto Coverage { get; set; }
		public SearchHitDto[] Hits { get; set; } = Array.Empty<SearchHitDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}
}
