namespace Bookmarks;

/// <summary>
/// Default is the zero value, so an unassigned CallDirection reads as Default.
/// </summary>
public enum CallDirection {
  Default,
  Fallback,
  Custom
}
