namespace App.Core;

using System.Globalization;
using JallaNex.Decompiler.Service.Contract.Dto;

/// <summary>Byte edits to the original file, keyed by file offset.</summary>
internal sealed class BytePatchSet
{
  // Only edits that differ from the original are kept: setting a byte back to its original value removes the edit.
    public int Count => edits.Count;
    public bool IsEmpty => edits.Count == 0;

    /// <summary>
    /// A new dictionary is built on each read, so later edits do not show in one already returned.
    /// </summary>
    public IReadOnlyDictionary<long, byte> Bytes => edits.ToDictionary(pair => pair.Key, pair => pair.Value.Value);

    public void SetEdit(long offset, byte original, byte value)
  {
        if (value == original) { edits.Remove(offset); return; }
        // A repeat edit replaces the whole entry, Original included, so callers pass the file's
        // byte rather than an earlier edited value.
        edits[offset] = new ByteEdit { Offset = offset, Original = original, Value = value };
  }

    public bool RemoveEdit(long offset) => edits.Remove(offset);

    public bool TryGetEdit(long offset, out ByteEdit edit) => edits.TryGetValue(offset, out edit);

    public void ClearEdits() => edits.Clear();

  // Runs of consecutive offsets become one block.
    public RawBytesEditDto[] ToRawEdits()
  {
      List<RawBytesEditDto> blocks = new();
      List<byte>? run = null;
      long runStart = -1, lastOffset = -1;
      foreach (ByteEdit edit in edits.Values)
      {
          // Extends the run only for the very next offset: edits at 0x10, 0x11 and 0x13 give a
          // two-byte block at 0x10 and a one-byte block at 0x13.
          if (run != null && edit.Offset == lastOffset + 1) run.Add(edit.Value);
          else
          {
              if (run != null) blocks.Add(new RawBytesEditDto { FileOffset = runStart, Bytes = run.ToArray() });
              run = new List<byte> { edit.Value };
              runStart = edit.Offset;
          }
          lastOffset = edit.Offset;
      }
      // Flushes the last run; an empty set yields an empty array.
      if (run != null) blocks.Add(new RawBytesEditDto { FileOffset = runStart, Bytes = run.ToArray() });
      return blocks.ToArray();
  }

  /// <summary>One localized line per run of adjacent changed offsets: the start offset, the original bytes and the
  /// new bytes.</summary>
    public IReadOnlyList<string> DescribeChanges()
  {
      List<string> lines = new();
      List<ByteEdit> list = edits.Values.ToList();
      int start = 0;
      while (start < list.Count)
      {
          int end = start;
          while (end + 1 < list.Count && list[end + 1].Offset == list[end].Offset + 1) end++;
          lines.Add(global::App.Icons.Localizer.Translate("hex.line.changed", $"0x{list[start].Offset.ToString("X", CultureInfo.InvariantCulture)}", FormatRange(list, start, end, e => e.Original), FormatRange(list, start, end, e => e.Value)));
          start = end + 1;
      }
        return lines;
    }

    private static string FormatRange(List<ByteEdit> list, int start, int end, Func<ByteEdit, byte> selector) => string.Join(" ", Enumerable.Range(start, end - start + 1).Select(i => selector(list[i]).ToString("X2", CultureInfo.InvariantCulture)));

  /// <summary>Parses "AA BB CC" (or "AABBCC") into bytes; false with a reason when the input is empty, has an odd
  /// number of digits, or a byte is not two hex digits.</summary>
    public static bool TryParseHex(string text, out byte[] bytes, out string error)
  {
      // On failure the caller always gets an empty array.
      bytes = System.Array.Empty<byte>();
      error = "";
      // Whitespace is dropped anywhere, so "A ABB" reads as AA BB; null counts as empty.
      string digits = new((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
      if (digits.Length == 0) { error = global::App.Icons.Localizer.Translate("hex.edit.empty"); return false; }
      if (digits.Length % 2 != 0) { error = global::App.Icons.Localizer.Translate("hex.edit.odd"); return false; }
      byte[] parsed = new byte[digits.Length / 2];
      for (int i = 0; i < parsed.Length; i++)
          if (!byte.TryParse(digits.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed[i])) { error = global::App.Icons.Localizer.Translate("hex.edit.bad", digits.Substring(i * 2, 2)); return false; }
      bytes = parsed;
      return true;
  }

  /// <summary>
  /// Sorted so both run builders see offsets in ascending order; hash order would split runs and
  /// emit blocks out of place.
  /// </summary>
  private readonly SortedDictionary<long, ByteEdit> edits = new();
}

/// <summary>One staged byte: its file offset, the byte the file holds and the byte that replaces it.</summary>
internal struct ByteEdit
{
    public long Offset;
    public byte Original;
    public byte Value;
}

/// <summary>A name paired with its origin text.</summary>
public sealed class NamedText(string name, string originText)
{
    public string Name { get; } = name;
    public string OriginText { get; } = originText;
}
