/*
 * Defines the per-block layout record the canvas works on, and a helper that turns a hex colour
 * string into an immutable brush for its static colours.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using JallaNex.Decompiler.Service.Contract.Dto;

namespace Bookmarks
{
public sealed partial class ControlFlowCanvas {
/// <summary>
/// Bounds holds only a size until PlaceBlocks gives it a position; Rank and Order come from the
/// layering passes.
/// </summary>
private sealed class BlockVisual
{
	public ControlFlowBlockDto Block = null!;
	public string[] BodyLines = Array.Empty<string>();
	public string Title = "";
	public string AddressText = "";
	public string ConditionText = "";
	public Rect Bounds;
	public int Rank;
	public int Order;
}

	private static IBrush BrushFromHex(string hex) =>
		new SolidColorBrush(Color.Parse(hex)).ToImmutable();
}
}
