/*
 * Holds the messages for service discovery and for the life of a document. They report the
 * contract and engine versions, open a document from a path or from uploaded bytes, close it, and
 * fetch a tree node's children. OpenDocumentResponse returns the DocumentId and RootNodeId that
 * later requests name. Children come back as TreeNodeDto records, and each Id can be sent again as
 * NodeId to walk deeper. Strings start empty and arrays start as empty arrays. CodeKind,
 * NameOrigin and Access start as "unknown".
 */
using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	public sealed class ServiceInfo
	{
		public string ContractVersion { get; set; } = "";
		public string EngineVersion { get; set; } = "";
		public string[] Capabilities { get; set; } = Array.Empty<string>();
	}

	public sealed class OpenDocumentRequest
	{
		public string Path { get; set; } = "";
		/// <summary>
		/// Null when the document is named by Path.
		/// </summary>
		public byte[]? Content { get; set; }
		public string FileName { get; set; } = "";	// name sent with Content
	}

	public sealed class OpenDocumentResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public string DocumentId { get; set; } = "";
		public string DisplayName { get; set; } = "";
		public string RootNodeId { get; set; } = "";
		public string[] RootViews { get; set; } = Array.Empty<string>();
		public string CodeKind { get; set; } = "unknown";
		public string[] Capabilities { get; set; } = Array.Empty<string>();
		// the referencable symbol kinds this document supports
		public string[] SymbolKinds { get; set; } = Array.Empty<string>();
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}

	public sealed class CloseDocumentRequest
	{
		public string DocumentId { get; set; } = "";
	}

	public sealed class CloseDocumentResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
	}

	public sealed class GetChildrenRequest
	{
		public string DocumentId { get; set; } = "";
		/// <summary>
		/// Either the RootNodeId from opening the document or the Id of a TreeNodeDto from an
		/// earlier reply.
		/// </summary>
		public string NodeId { get; set; } = "";
	}

	public sealed class GetChildrenResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		public TreeNodeDto[] Nodes { get; set; } = Array.Empty<TreeNodeDto>();
	}

	public sealed class TreeNodeDto
	{
		public string Id { get; set; } = "";
		public string Kind { get; set; } = "";	// NodeKinds
		public string Name { get; set; } = "";
		public string NameOrigin { get; set; } = "unknown";
		public string Access { get; set; } = "unknown";	// Public/Private/Friend
		/// <summary>
		/// Nullable so a node without an address differs from one at address 0.
		/// </summary>
		public ulong? Address { get; set; }
		/// <summary>
		/// Lets a client show a node as expandable before calling for its children.
		/// </summary>
		public bool HasChildren { get; set; }
		public string Detail { get; set; } = "";
		public string[] Views { get; set; } = Array.Empty<string>();	// ViewIds
	}
}
