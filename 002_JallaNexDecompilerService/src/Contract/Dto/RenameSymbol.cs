namespace JallaNex.Decompiler.Service.Contract.Dto
{
	// symbolId is from an earlier getSource call on the same documentId (see
	// SymbolIds).
	public sealed class SymbolInfoRequest
	{
		public string DocumentId { get; set; } = "";
		public string SymbolId { get; set; } = "";
	}

	public sealed class SymbolInfoResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public string Kind { get; set; } = "";
		public string Name { get; set; } = "";
		public string DefaultName { get; set; } = "";		// the originally loaded name
		public bool UserRenamed { get; set; }
		public string OwnerName { get; set; } = "";
		public string OwnerNodeId { get; set; } = "";
		public NameSuggestionDto[] Suggestions { get; set; } = System.Array.Empty<NameSuggestionDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = System.Array.Empty<DiagnosticDto>();
	}

	public sealed class RenameSymbolRequest
	{
		public string DocumentId { get; set; } = "";
		public string SymbolId { get; set; } = "";
		public string NewName { get; set; } = "";
	}

	public sealed class RenameSymbolResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public string SymbolId { get; set; } = "";
		public string Kind { get; set; } = "";
		public string OldName { get; set; } = "";
		/// <summary>
		/// May differ from the requested name if the service adjusted it before storing.
		/// </summary>
		public string NewName { get; set; } = "";		// the actually-stored name
		// the symbol's originally loaded name
		public string DefaultName { get; set; } = "";
		/// <summary>
		/// Lets the client refresh just that subtree after a rename.
		/// </summary>
		public string OwnerNodeId { get; set; } = "";	// owning node, for client-side tree refresh
		/// <summary>
		/// Offered names the client may show as alternatives.
		/// </summary>
		public NameSuggestionDto[] Suggestions { get; set; } = System.Array.Empty<NameSuggestionDto>();
		public DiagnosticDto[] Diagnostics { get; set; } = System.Array.Empty<DiagnosticDto>();
	}

	public sealed class NameSuggestionDto
	{
		public string Name { get; set; } = "";
		public string Origin { get; set; } = "";
		public int Priority { get; set; }
	}
}
