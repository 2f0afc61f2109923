/*
 * Hosts a control that draws a control-flow graph as layered blocks and routed edges, keeping its
 * layout in private fields the other partial files share. Setting Graph, BlockMode, or RawSlices
 * in slice-based modes rebuilds the layout; Zoom only rescales. Selection comes from clicks or
 * SelectBlock and is reported through BlockClicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks
{
public sealed partial class ControlFlowCanvas : Control {
private readonly List<BlockVisual> blocks = new();
private readonly Dictionary<int, BlockVisual> blocksById = new();
/// <summary>
/// Key is an index into graph.Edges and the value a lane column; back edges and long forward edges
/// are numbered separately.
/// </summary>
private readonly Dictionary<int, int> edgeLanes = new();

private double bandLeft = MarginX;
	private double zoom = 1.0;
	private ViewKind blockMode = ViewKind.Pseudocode;
	private IReadOnlyDictionary<int, string[]>? rawSlices;
	/// <summary>
	/// -1 means no block is selected.
	/// </summary>
	private int selectedBlockId = -1;
	/// <summary>
	/// -1 means no separator; PlaceBlocks sets it only when both reachable and unreachable bands
	/// exist.
	/// </summary>
	private double unreachableSeparatorY = -1;
	private Size extent = default;
	private ControlFlowGraphDto? graph;
	private double downLaneX;
	private double backLaneX;

	private static readonly IBrush BlockFillBrush = BrushFromHex("#252526");
	private static readonly IBrush BodyTextBrush       = BrushFromHex("#D4D4D4");
	private static readonly IBrush TitleBrush   = BrushFromHex("#9CDCFE");
	private static readonly IBrush AddressBrush        = BrushFromHex("#5A6B7A");
	private static readonly IBrush ConditionBrush     = BrushFromHex("#C586C0");
	private static readonly IBrush OtherEdgeBrush    = BrushFromHex("#7A7A7A");
	private static readonly IBrush TrueEdgeBrush       = BrushFromHex("#6A9955");
	private static readonly IBrush FalseEdgeBrush      = BrushFromHex("#CE9178");
	private static readonly IBrush BackEdgeBrush      = BrushFromHex("#C586C0");
	private static readonly IBrush BlockBorderBrush     = BrushFromHex("#3F3F46");
	private static readonly IBrush EntryBorderBrush  = BrushFromHex("#4EC9B0");
	private static readonly IBrush LoopHeaderBorderBrush = BrushFromHex("#C586C0");
	private static readonly IBrush UnreachableBrush  = BrushFromHex("#D7BA7D");
	private static readonly IBrush SelectedBorderBrush     = BrushFromHex("#007ACC");

	private const double BlockPadding = 8;
	private const double MarginX = 26;
	private const double MarginY = 34;
	private const double GapY   = 46;
	private const double LaneWidth  = 13;
	private const double FontSize = 12;
	private const int MaxLinesPerBlock = 14;
	private const int TruncateLength = 68;

	public ControlFlowCanvas()
	{
		Focusable = true;
		ClipToBounds = false;
	}

	public ControlFlowGraphDto? Graph
	{
		get => graph;
		set
		{
			graph = value;
			selectedBlockId = -1;
			RebuildLayout();
		}
	}

	public double Zoom
	{
		get => zoom;
		set
		{
			// Clamped to 0.25..3, and changes under 0.001 are ignored; no relayout is needed since
			// layout is stored unscaled.
			var z = Math.Max(0.25, Math.Min(3, value));
			if (Math.Abs(z - zoom) < 0.001)
				return;
			zoom = z;
			InvalidateMeasure();
			InvalidateVisual();
		}
	}

	public ViewKind BlockMode
	{
		get => blockMode;
		set
		{
			if (blockMode == value)
				return;
			blockMode = value;
			// Body rows and block sizes depend on the mode, so the whole layout is rebuilt.
			RebuildLayout();
		}
	}

	public IReadOnlyDictionary<int, string[]>? RawSlices
	{
		get => rawSlices;
		set
		{
			rawSlices = value;
			// Only Assembly and PCode read slices, so other modes skip the rebuild.
			if (blockMode == ViewKind.Assembly || blockMode == ViewKind.PCode)
				RebuildLayout();
		}
	}

	public int PlacedBlocks => blocks.Count;

	public Size Extent => extent;

	public event EventHandler<ControlFlowBlockDto?>? BlockClicked;

	public event EventHandler<ControlFlowBlockDto?>? BlockDoubleClicked;

	/// <summary>
	/// Selects a placed block as a click would, raising BlockClicked but not BlockDoubleClicked,
	/// and returns its bounds scaled by zoom. An unknown id returns null and keeps the current
	/// selection.
	/// </summary>
	public Rect? SelectBlock(int blockId)
	{
		if (!blocksById.TryGetValue(blockId, out var node))
			return null;

		selectedBlockId = blockId;
		InvalidateVisual();
		BlockClicked?.Invoke(this, node.Block);
		return new Rect(node.Bounds.X * zoom, node.Bounds.Y * zoom, node.Bounds.Width * zoom, node.Bounds.Height * zoom);
	}
}
}
