using System;

namespace JallaNex.Decompiler.Service.Contract.Dto
{
	// Decompile/renderer presentation options, shared by getSource and exportProject.
	public sealed class RenderOptionsDto
	{
		/// <summary>
		/// Valid indent sizes run from MinIndentSize to MaxIndentSize inclusive; the shown code
		/// does not clamp IndentSize.
		/// </summary>
		public const int DefaultIndentSize = 4;
		public const int MinIndentSize = 0;		// 0 = flush-left
		public const int MaxIndentSize = 8;

		// Common Windows ANSI code pages, plus 0 = the machine's own.
		public static readonly int[] CommonCodePages = new[] { 0, 1252, 1250, 1251, 1253, 1254, 1255, 1256, 1257, 1258, 874, 932, 936, 949, 950 };

		public const int Windows1252 = 1252;

		public const int MachineCodePage = 0;	// machine default code page

		public bool ReconstructWith { get; set; }
		public int IndentSize { get; set; } = DefaultIndentSize;	// 0 = flush-left
		public bool Fragments { get; set; }			// fragment-tagged source lines instead of plain text
		public bool Segments { get; set; } = true;	// source segment table
		public bool Lines { get; set; } = true;
		public int CodePage { get; set; } = 0;			// Windows code page, or MachineCodePage (0) = machine default
		public string Language { get; set; } = "";
	}

	public sealed class DecompileRequest
	{
		public string DocumentId { get; set; } = "";
		public string NodeId { get; set; } = "";
		public string View { get; set; } = "";	// ViewIds, empty = default view
		/// <summary>
		/// Null means the service uses its own render defaults.
		/// </summary>
		public RenderOptionsDto? Options { get; set; }
		public bool Preview { get; set; }				// bounded render for interactive UI
	}

	public sealed class DecompileResponse
	{
		public string Error { get; set; } = "";	// wire error code, empty on success
		public string Message { get; set; } = "";
		/// <summary>
		/// Null on error.
		/// </summary>
		public CodeDto? Code { get; set; }
		public DiagnosticDto[] Diagnostics { get; set; } = Array.Empty<DiagnosticDto>();
	}

	public sealed class CodeDto
	{
		public string[] Lines { get; set; } = Array.Empty<string>();
		/// <summary>
		/// Short JSON names keep the payload small, since a render can carry one fragment per token
		/// on every line.
		/// </summary>
		[System.Text.Json.Serialization.JsonPropertyName("f")]
		public CodeFragmentDto[][] Fragments { get; set; } = Array.Empty<CodeFragmentDto[]>();
		public CodeSegmentDto[] Segments { get; set; } = Array.Empty<CodeSegmentDto>();
		/// <summary>
		/// False means Segments may hold only part of the table, e.g. after a Preview render.
		/// </summary>
		public bool SegmentsComplete { get; set; }
	}

	// A token within a rendered source line: address + render role + the symbol id
	// that backs it.
	public sealed class CodeFragmentDto
	{
		[System.Text.Json.Serialization.JsonPropertyName("t")]
		public string Text { get; set; } = "";
		[System.Text.Json.Serialization.JsonPropertyName("a")]
		public ulong Address { get; set; }
		[System.Text.Json.Serialization.JsonPropertyName("r")]
		public string Role { get; set; } = "plain";
		[System.Text.Json.Serialization.JsonPropertyName("s")]
		public string SymbolId { get; set; } = "";		// encoded symbol id; empty for plain text
		[System.Text.Json.Serialization.JsonPropertyName("n")]
		public string TargetNodeId { get; set; } = "";
	}

	public sealed class CodeSegmentDto
	{
		public int Line { get; set; }		// 0-based
		public int Start { get; set; }
		public int Length { get; set; }
		public string Role { get; set; } = "plain";
		public string SymbolId { get; set; } = "";		// empty for text with no symbol
		public string TargetNodeId { get; set; } = "";
		public ulong Address { get; set; }
	}
}
