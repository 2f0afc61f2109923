/*
 * Three states; Idle is the zero value and therefore the default.
 */
namespace Bookmarks;

public enum Status
{
  Idle,
  Starting,
  Stopped
}
