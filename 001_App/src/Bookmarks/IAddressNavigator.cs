/*
 * Takes a Bookmark asynchronously, and has a synchronous Reset with no arguments.
 */
using System.Threading.Tasks;

namespace Bookmarks;

public interface IAddressNavigator
{
  Task SubmitAsync(Bookmark bookmark);

  void Reset();
}
