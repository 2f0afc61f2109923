namespace Bookmarks;

/// <summary>
/// How ControlFlowCanvas fills its blocks. Pseudocode is the zero value and the canvas default; the
/// --cfg-render words (shape, ir, asm) name the same modes as Shape, Ir and Disassembly.
/// </summary>
public enum ViewKind
{
  Pseudocode,
  Summary,
  Assembly,
  PCode,
  VisualBasic,
  Shape = Summary,
  Ir = Pseudocode,
  Disassembly = Assembly
}
