/*
 * Exposes a Location and a list of string entries, and turns an entry list into one string.
 */
using System.Collections.Generic;

namespace Bookmarks;

public interface DocumentSource
{
  IReadOnlyList<string> GetEntries();

  string ResolveEntries(IReadOnlyList<string> entries);

  string Location { get; }
}
