/*
 * Carries a lookup that places text, a numeric address or a file offset within the document, and
 * returns where it landed. The reply gives the node, the view, the line, the method address and
 * the section of that place.
 */
using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class ResolveAddressRequest
	{
		public string DocumentId { get; set; } = "";
		public string Text { get; set; } = "";
		public ulong Address { get; set; }
		/// <summary>
		/// Nullable so that no offset given differs from offset 0.
		/// </summary>
		public long? FileOffset { get; set; }
	}

	public sealed class ResolveAddressResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		/// <summary>
		/// Target starts as "unmapped", and Offset and Line start at -1. An unfilled reply
		/// therefore reads as no match rather than a match at zero.
		/// </summary>
		public string Target { get; set; } = "unmapped";
		public string NodeId { get; set; } = "";
		public string NodeName { get; set; } = "";
		public string ObjectName { get; set; } = "";
		public int Offset { get; set; } = -1;
		public string View { get; set; } = "";				// ViewIds
		public ulong Address { get; set; }
		public ulong? MethodAddress { get; set; }
		public int Line { get; set; } = -1;
		public long? FileOffset { get; set; }
		public string SectionName { get; set; } = "";
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}
}
