using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks
{
public sealed partial class ControlFlowCanvas : Control { // ControlFlowCanvas
/// <summary>
/// Blocks in creation order; hit testing walks this list and returns the first match, and drawing
/// follows the same order.
/// </summary>
private readonly List<BlockVisual> blocks = new();
private readonly Dictionary<int, BlockVisual> blocksById = new();
/// <summary>
/// Maps an edge's index in the graph's Edges array to its routing column; only back edges and edges
/// spanning more than one rank get an entry.
/// </summary>
private readonly Dictionary<int, int> edgeLanes = new();

private double bandLeft = 26;
	private double zoom = 1.0;
	private ViewKind blockMode = ViewKind.Pseudocode;
	private IReadOnlyDictionary<int, string[]>? rawSlices;
	private int selectedBlockId = -1;
	/// <summary>
	/// Negative means no separator; Render draws it only when the value is above zero.
	/// </summary>
	private double unreachableSeparatorY = -1;
	private Size extent = default;
	private ControlFlowGraphDto? graph;
	private double downLaneX;
	private double backLaneX;

	private static readonly IBrush _CFGbackground = _BrushHex("#252526");
	private static readonly IBrush _CFGkey       = _BrushHex("#D4D4D4");
	private static readonly IBrush _CFGmacro   = _BrushHex("#9CDCFE");
	private static readonly IBrush _CFGtextSub        = _BrushHex("#5A6B7A");
	private static readonly IBrush _CFGtext     = _BrushHex("#C586C0");
	private static readonly IBrush _CFGstring    = _BrushHex("#7A7A7A");
	private static readonly IBrush _CFGsuccess       = _BrushHex("#6A9955");
	private static readonly IBrush _CFGnumber      = _BrushHex("#CE9178");
	private static readonly IBrush _CFGteal      = _BrushHex("#C586C0");
	private static readonly IBrush _CFGborder     = _BrushHex("#3F3F46");
	private static readonly IBrush _CFGgreen  = _BrushHex("#4EC9B0");
	private static readonly IBrush _CFGviolet = _BrushHex("#C586C0");
	private static readonly IBrush _CFGcode  = _BrushHex("#D7BA7D");
	private static readonly IBrush _CFGaccent     = _BrushHex("#007ACC");

	private const double _CFGpadding = 8;
	private const double _CFGmarginX = 26;
	private const double _CFGmarginY = 34;
	private const double _CFGgapY   = 46;
	private const double _CFGlaneW  = 13;
	private const double _CFGfontSize = 12;
	private const int _CFGmaxLinesPerBlock = 14;
	private const int _CFGtruncLen = 68;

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
			// Clamped to 0.25..3; changes under 0.001 are ignored so tiny steps do not force a
			// re-measure.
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
			RebuildLayout();
		}
	}

	public IReadOnlyDictionary<int, string[]>? RawSlices
	{
		get => rawSlices;
		set
		{
			rawSlices = value;
			// Raw slices only feed the Assembly and PCode views, so other modes skip the costly
			// rebuild.
			if (blockMode == ViewKind.Assembly || blockMode == ViewKind.PCode)
				RebuildLayout();
		}
	}

	public int PlacedBlocks => blocks.Count;

	public Size Extent => extent;

	public event EventHandler<ControlFlowBlockDto?>? BlockClicked;

	public event EventHandler<ControlFlowBlockDto?>? BlockDoubleClicked;

	/// <summary>
	/// Selects and raises BlockClicked like a click would, and returns the block's bounds in zoomed
	/// coordinates for scrolling; returns null for an unknown id.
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
