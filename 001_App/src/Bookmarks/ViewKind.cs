namespace Bookmarks;

/// <summary>
/// Unknown is the zero value; implicit numbering shifts if members are inserted.
/// </summary>
public enum ViewKind
{
  Unknown,
  Pending,
  Active,
  Completed,
  Failed
}
