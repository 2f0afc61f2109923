/*
 * Request and response shapes for the control-flow graph of one node. Each block has an int Id,
 * its text lines, a terminator with an optional condition, and flags for entry, loop header and
 * region root. Edges join blocks by From and To, and the graph adds totals for loops, back edges
 * and unreachable blocks, a Structured flag and a note. An unset Terminator reads "unknown" and an
 * unset edge Kind reads "unconditional", so a missing value never arrives as an empty string.
 */
using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class GetControlFlowRequest
	{
		public string DocumentId { get; set; } = "";
		public string NodeId { get; set; } = "";
	}

	public sealed class ControlFlowBlockDto
	{
		public int Id { get; set; }
		public string Label { get; set; } = "";
		/// <summary>
		/// Address and PcodeOffset are both nullable, so a block can carry either one, as the
		/// trailing notes pair them with native code and P-code, or neither.
		/// </summary>
		public ulong? Address { get; set; }		// native code
		public int? PcodeOffset { get; set; }	// P-code
		public string[] Lines { get; set; } = Array.Empty<string>();
		public string Terminator { get; set; } = "unknown";	// CfgTerminators
		public string Condition { get; set; } = "";
		public bool IsEntry { get; set; }
		public bool IsLoopHeader { get; set; }
		public bool IsRegionRoot { get; set; }
		/// <summary>
		/// Defaults to true: only a block the service reports as unreachable is drawn apart.
		/// </summary>
		public bool Reachable { get; set; } = true;
	}

	public sealed class ControlFlowEdgeDto
	{
		/// <summary>
		/// From and To are ints, matching ControlFlowBlockDto.Id rather than the string ids of the
		/// call graph.
		/// </summary>
		public int From { get; set; }
		public int To { get; set; }
		public string Kind { get; set; } = "unconditional";	// CfgEdgeKinds
		public bool BackEdge { get; set; }
	}

	public sealed class ControlFlowGraphDto
	{
		public ControlFlowBlockDto[] Blocks { get; set; } = Array.Empty<ControlFlowBlockDto>();
		public ControlFlowEdgeDto[] Edges { get; set; } = Array.Empty<ControlFlowEdgeDto>();
		public int Loops { get; set; }
		public int BackEdges { get; set; }
		public int UnreachableBlocks { get; set; }
		public bool Structured { get; set; }
		public string Note { get; set; } = "";
	}

	public sealed class GetControlFlowResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public string NodeId { get; set; } = "";
		/// <summary>
		/// Address is nullable at the response level too, so a graph can come back with no start
		/// address.
		/// </summary>
		public ulong? Address { get; set; }
		/// <summary>
		/// Null on error.
		/// </summary>
		public ControlFlowGraphDto? Graph { get; set; }
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}
}
