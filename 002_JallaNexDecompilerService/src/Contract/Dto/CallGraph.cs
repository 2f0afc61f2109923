/*
 * Request and response shapes for the call graph of one node of a document. The response lists
 * nodes and edges that join them. Its Error and Message are strings, with Error empty on success.
 */
using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class GetCallGraphRequest
	{
		public string DocumentId { get; set; } = "";
		public string NodeId { get; set; } = "";
	}

	public sealed class CallGraphNodeDto
	{
		public string Id { get; set; } = "";
		public string Kind { get; set; } = "";	// NodeKinds
		public string Label { get; set; } = "";
		public string ObjectName { get; set; } = "";
		public bool External { get; set; }
		public int Procedures { get; set; }
		public int InternalCalls { get; set; }
	}

	/// <summary>
	/// From and To are strings, as CallGraphNodeDto.Id is, and Calls is a plain count carried with
	/// each edge.
	/// </summary>
	public sealed class CallGraphEdgeDto
	{
		public string From { get; set; } = "";
		public string To { get; set; } = "";
		public int Calls { get; set; }
	}

	public sealed class GetCallGraphResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public CallGraphNodeDto[] Nodes { get; set; } = Array.Empty<CallGraphNodeDto>();
		public CallGraphEdgeDto[] Edges { get; set; } = Array.Empty<CallGraphEdgeDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}
}
