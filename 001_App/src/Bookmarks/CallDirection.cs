namespace Bookmarks;

/// <summary>
/// Both is the zero value, so an unassigned CallDirection reads as Both. NodeExpander names the
/// same walks Incoming (callers) and Outgoing (callees).
/// </summary>
public enum CallDirection {
  Both,
  Callers,
  Callees,
  Incoming = Callers,
  Outgoing = Callees
}
